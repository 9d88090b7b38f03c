namespace VelroNex {
    /// <summary>
    /// Specifies an image file container format.
    /// </summary>
    public enum LfiContainerFormat {

        /// <summary>
        /// Unknown container format.
        /// </summary>
        Unknown,

        /// <summary>
        /// The file container format is TIFF.
        /// </summary>
        Tiff,

        /// <summary>
        /// The file container format is JPEG.
        /// </summary>
        Jpeg,

        /// <summary>
        /// The file container format is BMP.
        /// </summary>
        Bmp,

        /// <summary>
        /// The file container format is PNG.
        /// </summary>
        Png,

        /// <summary>
        /// The file container format is GIF.
        /// </summary>
        Gif,

        /// <summary>
        /// The file container format is Icon.
        /// </summary>
        Ico,

        /// <summary>
        /// The file container format is JPEG 2000.
        /// </summary>
        Jpx,

        /// <summary>
        /// The file container format is JPEG-XR.
        /// </summary>
        JpegXR,

        /// <summary>
        /// The file container format is PCX.
        /// </summary>
        Pcx
    }
}
