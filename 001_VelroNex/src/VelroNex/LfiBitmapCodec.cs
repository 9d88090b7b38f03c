namespace VelroNex {
    /// <summary>
    /// Specifies an image codec type.
    /// </summary>
    public enum LfiBitmapCodec {
        /// <summary>
        /// Unknown image codec
        /// </summary>
        Unknown,

        /// <summary>
        /// CCITT Group 3 bilevel compression codec, also known as FAX encoding
        /// </summary>
        FaxGroup3,

        /// <summary>
        /// CCITT Group 4 bilevel compression codec, also known as FAX encoding
        /// </summary>
        FaxGroup4,

        /// <summary>
        /// LZW encoding codec
        /// </summary>
        TiffLzw,

        /// <summary>
        /// Flate encoding codec
        /// </summary>
        TiffFlate,

        /// <summary>
        /// Uncompressed image codec
        /// </summary>
        TiffRaw,

        /// <summary>
        /// Packbits encoding codec
        /// </summary>
        PackBits,

        /// <summary>
        /// JPEG codec
        /// </summary>
        Jpeg,

        /// <summary>
        /// BMP codec
        /// </summary>
        Bmp,

        /// <summary>
        /// PNG codec
        /// </summary>
        Png,

        /// <summary>
        /// GIF codec
        /// </summary>
        Gif,

        /// <summary>
        /// Icon codec
        /// </summary>
        Ico,

        /// <summary>
        /// JPEG2000 codec
        /// </summary>
        Jpeg2000,

        /// <summary>
        /// JPEG-XR codec, also known as HD photo, WMP, and UHD
        /// </summary>
        JpegXR,
        
        /// <summary>
        /// PCX codec
        /// </summary>
        Pcx
    }
}
