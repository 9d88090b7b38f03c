namespace VelroNex {
    /// <summary>
    /// Defines the method of transformation for an alpha-mask image.
    /// </summary>
    public enum AlphaMaskMode {
        /// <summary>
        /// An alpha-mask is treated as a grayscale image where each pixel represents an alpha value from 0 (fully
        /// transparent) to 255 (fully opaque). The resulting image will be the same size as the original image.
        /// </summary>
        ExtractChannel,

        /// <summary>
        /// An alpha-mask is treated as a bilevel image where zero pixels are transparent and one pixels are opaque. The
        /// resulting image will have its edges feathered (from opaque to transparent over a certain number of pixels).
        /// </summary>
        LinearDistance
    }
}
