/*
 * Wic's helpers get these structs from WIC: the factory, then decoders, frames, palettes,
 * converters, scalers, clippers and flip-rotators made by it. They then hand the pointers from one
 * call to the next. No struct is ever created in managed code; each is only reached through a
 * pointer to a live COM object. Casting between pointer types, such as IWICBitmap* to
 * IWICBitmapSource*, works because every struct has the same single field at the same place. Wic
 * owns the reference counts and calls Marshal for them.
 */
using System;
using System.Runtime.InteropServices;

// Windows Imaging Component (WIC) interfaces as unmanaged structs over a COM object: each member calls
// the vtable slot in v[...] (0-2 are IUnknown). Only the members this library uses are declared;
// AddRef/Release go through Marshal. Every method returns the HRESULT.

internal unsafe struct IWICBitmapSource
{
    /// <summary>
    /// The interface identifier that QueryInterface takes, such as Wic.Query does.
    /// </summary>
    internal static readonly Guid IID = new Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94");
    /// <summary>
    /// The only field, so the struct's address is the COM object pointer and v reads its first
    /// word, the vtable pointer; declaring any field before v would point every call at the wrong
    /// table.
    /// </summary>
    void** v;
    /// <summary>
    /// fixed on this yields the object pointer that COM expects as the first argument; Wic.Stat and
    /// CopyBgra32 read the pixel size through this slot.
    /// </summary>
    internal int GetSize(uint* width, uint* height) { fixed (IWICBitmapSource* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapSource*, uint*, uint*, int>)v[3])(p, width, height); }
    /// <summary>
    /// Wic.FormatIndex compares the GUID written here against the table's GUIDs.
    /// </summary>
    internal int GetPixelFormat(Guid* format) { fixed (IWICBitmapSource* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapSource*, Guid*, int>)v[4])(p, format); }
    internal int GetResolution(double* dpiX, double* dpiY) { fixed (IWICBitmapSource* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapSource*, double*, double*, int>)v[5])(p, dpiX, dpiY); }
    /// <summary>
    /// Fails for a source without a palette; Wic.Palette then falls back to the decoder's palette.
    /// </summary>
    internal int CopyPalette(IWICPalette* palette) { fixed (IWICBitmapSource* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapSource*, IWICPalette*, int>)v[6])(p, palette); }
    /// <summary>
    /// size must cover stride times the rectangle's height; Wic.Pixels sizes its buffer exactly so,
    /// e.g. 3 pixels wide at 1 bpp gives (3 + 7) / 8 = 1 byte per row.
    /// </summary>
    internal int CopyPixels(WICRect* rect, uint stride, uint size, byte* buffer) { fixed (IWICBitmapSource* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapSource*, WICRect*, uint, uint, byte*, int>)v[7])(p, rect, stride, size, buffer); }
}

/// <summary>IWICBitmap derives from IWICBitmapSource, so a pointer to it may be used as one.</summary>
internal unsafe struct IWICBitmap
{
    internal static readonly Guid IID = new Guid("00000121-a8f2-4877-ba0a-fd2b6645fb94");
    void** v;
    /// <summary>flags: WICBitmapLockRead = 1, WICBitmapLockWrite = 2.</summary>
    internal int Lock(WICRect* rect, int flags, IWICBitmapLock** result) { fixed (IWICBitmap* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmap*, WICRect*, int, IWICBitmapLock**, int>)v[8])(p, rect, flags, result); }
    /// <summary>
    /// Wic.SetPalette releases its own palette reference right after this call.
    /// </summary>
    internal int SetPalette(IWICPalette* palette) { fixed (IWICBitmap* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmap*, IWICPalette*, int>)v[9])(p, palette); }
    /// <summary>
    /// Wic.Bind calls this before the bitmap goes into a core bitmap, passing 96 for any resolution
    /// that isn't positive.
    /// </summary>
    internal int SetResolution(double dpiX, double dpiY) { fixed (IWICBitmap* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmap*, double, double, int>)v[10])(p, dpiX, dpiY); }
}

internal unsafe struct IWICBitmapLock
{
    internal static readonly Guid IID = new Guid("00000123-a8f2-4877-ba0a-fd2b6645fb94");
    void** v;
    /// <summary>
    /// Slot 3 is the lock's GetSize, which isn't declared, so GetStride sits at 4.
    /// </summary>
    internal int GetStride(uint* stride) { fixed (IWICBitmapLock* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapLock*, uint*, int>)v[4])(p, stride); }
    /// <summary>
    /// size receives the byte count of the locked area, and data receives its first byte.
    /// </summary>
    internal int GetDataPointer(uint* size, byte** data) { fixed (IWICBitmapLock* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapLock*, uint*, byte**, int>)v[5])(p, size, data); }
}

/// <summary>
/// No IID here: Wic.Factory builds that GUID itself from a literal.
/// </summary>
internal unsafe struct IWICImagingFactory
{
    void** v;
    /// <summary>
    /// name must be null-terminated UTF-16, which Wic gets by pinning a .NET string; options 0 asks
    /// for metadata on demand.
    /// </summary>
    internal int CreateDecoderFromFilename(char* name, Guid* vendor, uint access, int options, IWICBitmapDecoder** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, char*, Guid*, uint, int, IWICBitmapDecoder**, int>)v[3])(p, name, vendor, access, options, result); }
    internal int CreateDecoderFromStream(IWICStream* stream, Guid* vendor, int options, IWICBitmapDecoder** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICStream*, Guid*, int, IWICBitmapDecoder**, int>)v[4])(p, stream, vendor, options, result); }
    /// <summary>
    /// Slots 5-8 are skipped. Each index must match the interface's declaration order exactly,
    /// because the call jumps by number with no type check.
    /// </summary>
    internal int CreatePalette(IWICPalette** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICPalette**, int>)v[9])(p, result); }
    internal int CreateFormatConverter(IWICFormatConverter** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICFormatConverter**, int>)v[10])(p, result); }
    internal int CreateBitmapScaler(IWICBitmapScaler** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICBitmapScaler**, int>)v[11])(p, result); }
    internal int CreateBitmapClipper(IWICBitmapClipper** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICBitmapClipper**, int>)v[12])(p, result); }
    internal int CreateBitmapFlipRotator(IWICBitmapFlipRotator** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICBitmapFlipRotator**, int>)v[13])(p, result); }
    internal int CreateStream(IWICStream** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICStream**, int>)v[14])(p, result); }
    /// <summary>cache: WICBitmapCacheOnLoad = 2 copies the pixels at once.</summary>
    internal int CreateBitmap(uint width, uint height, Guid* format, int cache, IWICBitmap** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, uint, uint, Guid*, int, IWICBitmap**, int>)v[17])(p, width, height, format, cache, result); }
    /// <summary>
    /// With cache 2 the pixels are copied now, so Wic.Attach can release the source right after.
    /// </summary>
    internal int CreateBitmapFromSource(IWICBitmapSource* source, int cache, IWICBitmap** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, IWICBitmapSource*, int, IWICBitmap**, int>)v[18])(p, source, cache, result); }
    /// <summary>
    /// The buffer is copied, so Wic.AttachPixels keeps it pinned only for this call.
    /// </summary>
    internal int CreateBitmapFromMemory(uint width, uint height, Guid* format, uint stride, uint size, byte* buffer, IWICBitmap** result) { fixed (IWICImagingFactory* p = &this) return ((delegate* unmanaged[Stdcall]<IWICImagingFactory*, uint, uint, Guid*, uint, uint, byte*, IWICBitmap**, int>)v[20])(p, width, height, format, stride, size, buffer, result); }
}

internal unsafe struct IWICBitmapDecoder
{
    void** v;
    internal int GetContainerFormat(Guid* format) { fixed (IWICBitmapDecoder* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapDecoder*, Guid*, int>)v[5])(p, format); }
    internal int CopyPalette(IWICPalette* palette) { fixed (IWICBitmapDecoder* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapDecoder*, IWICPalette*, int>)v[7])(p, palette); }
    /// <summary>
    /// Wic.Frame checks a frame index against this count before calling GetFrame.
    /// </summary>
    internal int GetFrameCount(uint* count) { fixed (IWICBitmapDecoder* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapDecoder*, uint*, int>)v[12])(p, count); }
    /// <summary>The frame is an IWICBitmapFrameDecode, which derives from IWICBitmapSource.</summary>
    internal int GetFrame(uint index, IWICBitmapSource** frame) { fixed (IWICBitmapDecoder* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapDecoder*, uint, IWICBitmapSource**, int>)v[13])(p, index, frame); }
}

internal unsafe struct IWICPalette
{
    void** v;
    /// <summary>
    /// type is an LfBitmapPaletteType value; addTransparent is a BOOL passed as int.
    /// </summary>
    internal int InitializePredefined(int type, int addTransparent) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, int, int, int>)v[3])(p, type, addTransparent); }
    internal int InitializeCustom(uint* colors, uint count) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, uint*, uint, int>)v[4])(p, colors, count); }
    /// <summary>
    /// Wic.Convert passes 1 &lt;&lt; bits per pixel as count, e.g. 16 for Indexed4.
    /// </summary>
    internal int InitializeFromBitmap(IWICBitmapSource* source, uint count, int addTransparent) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, IWICBitmapSource*, uint, int, int>)v[5])(p, source, count, addTransparent); }
    /// <summary>
    /// Writes a WIC palette type; Wic.Palette maps 1 (median cut) to Custom.
    /// </summary>
    internal int GetType(int* type) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, int*, int>)v[7])(p, type); }
    internal int GetColorCount(uint* count) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, uint*, int>)v[8])(p, count); }
    /// <summary>Colours are WICColor, 0xAARRGGBB, which in memory is laid out as an RGBQUAD.</summary>
    internal int GetColors(uint count, uint* colors, uint* actual) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, uint, uint*, uint*, int>)v[9])(p, count, colors, actual); }
    /// <summary>
    /// Writes a BOOL, nonzero when any colour has alpha.
    /// </summary>
    internal int HasAlpha(int* hasAlpha) { fixed (IWICPalette* p = &this) return ((delegate* unmanaged[Stdcall]<IWICPalette*, int*, int>)v[12])(p, hasAlpha); }
}

/// <summary>
/// The converter, scaler, clipper and flip-rotator all derive from IWICBitmapSource (slots 3-7), so
/// Initialize is slot 8 and the object can be cast to IWICBitmapSource* once initialized.
/// </summary>
internal unsafe struct IWICFormatConverter
{
    void** v;
    /// <summary>
    /// Wic.Converter passes dither 0 and palette type 0, with alphaThreshold in percent, e.g. 50
    /// when Wic.Convert reserves a transparent entry.
    /// </summary>
    internal int Initialize(IWICBitmapSource* source, Guid* format, int dither, IWICPalette* palette, double alphaThreshold, int paletteType) { fixed (IWICFormatConverter* p = &this) return ((delegate* unmanaged[Stdcall]<IWICFormatConverter*, IWICBitmapSource*, Guid*, int, IWICPalette*, double, int, int>)v[8])(p, source, format, dither, palette, alphaThreshold, paletteType); }
}

internal unsafe struct IWICBitmapScaler
{
    void** v;
    /// <summary>
    /// mode: 3 is Fant and 0 is nearest neighbour, as Wic.Scale chooses.
    /// </summary>
    internal int Initialize(IWICBitmapSource* source, uint width, uint height, int mode) { fixed (IWICBitmapScaler* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapScaler*, IWICBitmapSource*, uint, uint, int, int>)v[8])(p, source, width, height, mode); }
}

internal unsafe struct IWICBitmapClipper
{
    void** v;
    internal int Initialize(IWICBitmapSource* source, WICRect* rect) { fixed (IWICBitmapClipper* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapClipper*, IWICBitmapSource*, WICRect*, int>)v[8])(p, source, rect); }
}

internal unsafe struct IWICBitmapFlipRotator
{
    void** v;
    /// <summary>
    /// options are WICBitmapTransformOptions bits, which can be combined, e.g. 1 | 8 rotates 90
    /// degrees and flips horizontally.
    /// </summary>
    internal int Initialize(IWICBitmapSource* source, int options) { fixed (IWICBitmapFlipRotator* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapFlipRotator*, IWICBitmapSource*, int, int>)v[8])(p, source, options); }
}

/// <summary>IWICBitmapFrameDecode derives from IWICBitmapSource (slots 3-7), so a frame may be used as one.</summary>
internal unsafe struct IWICBitmapFrameDecode
{
    void** v;
    /// <summary>
    /// Slot 8 comes after the inherited source slots; Wic.TiffCompression returns 0 when this
    /// fails.
    /// </summary>
    internal int GetMetadataQueryReader(IWICMetadataQueryReader** result) { fixed (IWICBitmapFrameDecode* p = &this) return ((delegate* unmanaged[Stdcall]<IWICBitmapFrameDecode*, IWICMetadataQueryReader**, int>)v[8])(p, result); }
}

internal unsafe struct IWICMetadataQueryReader
{
    void** v;
    /// <summary>
    /// name is a metadata query path; value must then be cleared with PropVariantClear, as
    /// Wic.TiffCompression does in its finally block.
    /// </summary>
    internal int GetMetadataByName(char* name, PROPVARIANT* value) { fixed (IWICMetadataQueryReader* p = &this) return ((delegate* unmanaged[Stdcall]<IWICMetadataQueryReader*, char*, PROPVARIANT*, int>)v[5])(p, name, value); }
}

/// <summary>PROPVARIANT: the type, three reserved words, then the value; 24 bytes is its 64-bit size.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PROPVARIANT
{
    /// <summary>
    /// The type tag; Wic.TiffCompression accepts only 18, VT_UI2.
    /// </summary>
    [FieldOffset(0)] public ushort vt;
    /// <summary>
    /// Only the unsigned-short member of the value union is mapped, at offset 8, after the type and
    /// the reserved words.
    /// </summary>
    [FieldOffset(8)] public ushort uiVal;
}

/// <summary>IWICStream: IUnknown, then ISequentialStream and IStream (slots 3-13), then its own.</summary>
internal unsafe struct IWICStream
{
    void** v;
    /// <summary>
    /// Slot 16 follows IStream's slots and then InitializeFromIStream and InitializeFromFilename.
    /// The stream reads the buffer in place, so Wic.Decode keeps it pinned until use returns.
    /// </summary>
    internal int InitializeFromMemory(byte* buffer, uint size) { fixed (IWICStream* p = &this) return ((delegate* unmanaged[Stdcall]<IWICStream*, byte*, uint, int>)v[16])(p, buffer, size); }
}

internal struct WICRect
{
    /// <summary>
    /// These fields must stay in this order, so the struct's layout matches WIC's rectangle.
    /// </summary>
    public int X, Y, Width, Height;
    /// <summary>
    /// No check is made: a negative size passes straight on to WIC.
    /// </summary>
    public WICRect(System.Windows.Int32Rect r) { X = r.X; Y = r.Y; Width = r.Width; Height = r.Height; }
}

[StructLayout(LayoutKind.Sequential)]
internal struct tagRGBQUAD
{
    /// <summary>
    /// In memory this order matches a WICColor 0xAARRGGBB on little-endian hardware, with
    /// rgbReserved holding alpha.
    /// </summary>
    public byte rgbBlue, rgbGreen, rgbRed, rgbReserved;
}

/// <summary>
/// Header of a palette block: the WIC palette type, whether the colours carry alpha, and the count of
/// RGBQUAD entries that follow the four header bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct LfiPaletteInfo
{
    /// <summary>
    /// Written by Wic.Palette, which stores Custom in place of a median-cut type.
    /// </summary>
    public byte type;
    public byte hasAlpha;
    /// <summary>
    /// Two bytes after two single bytes, so the header is exactly 4 bytes and the colours begin at
    /// block + 4, as Wic.Palette writes them; at most 256 entries are copied.
    /// </summary>
    public ushort colorCount;
}
