namespace VelroNex.Core
{
    /// <summary>
    /// File formats by the codes LfiBitmapDecoder.TranslateFormatCode reads: TIFF kinds are 10-17.
    /// </summary>
    internal enum LfWicFileFormat
    {
        BMP = 1,
        GIF = 3,
        PCX = 5,
        UncompressedTiff = 10,
        CCITT4 = 11,
        LZW = 12,
        ZipCompression = 13,
        TiffJPEG = 14,
        PNG = 20,
        JPEG = 30,
        JPEGXR = 32
    }
}
