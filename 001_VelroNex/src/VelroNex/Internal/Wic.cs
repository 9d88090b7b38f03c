using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using VelroNex.Core;

namespace VelroNex.Internal
{
    /// <summary>
    /// The one place that calls Windows Imaging Component: factory, decoding, the transforms WIC does
    /// itself, palettes, pixel copies and attaching a result to a core bitmap. A pointer called "new" is
    /// the caller's to Release; a "borrowed" one must not be released.
    /// </summary>
    internal static unsafe class Wic
    {
        internal unsafe delegate T DecoderUse<T>(IWICBitmapDecoder* decoder);

        const int CacheOnLoad = 2; // WICBitmapCacheOnLoad

        static IntPtr s_factory;

        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int context, ref Guid iid, out IntPtr result);

        [DllImport("ole32.dll")]
        static extern int CoInitializeEx(IntPtr reserved, int coInit);

        /// <summary>The imaging factory, created once and shared (WIC's factory is free-threaded).</summary>
        internal static IWICImagingFactory* Factory
        {
            get
            {
                if (s_factory == IntPtr.Zero)
                {
                    Guid clsid = new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a"); // CLSID_WICImagingFactory
                    Guid iid = new Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70");   // IID_IWICImagingFactory
                    IntPtr p;
                    int hr = CoCreateInstance(ref clsid, IntPtr.Zero, 1 /* CLSCTX_INPROC_SERVER */, ref iid, out p);
                    if (hr == unchecked((int)0x800401F0)) // CO_E_NOTINITIALIZED: join the multithreaded apartment
                    {
                        CoInitializeEx(IntPtr.Zero, 0);
                        hr = CoCreateInstance(ref clsid, IntPtr.Zero, 1, ref iid, out p);
                    }
                    Check(hr);
                    if (Interlocked.CompareExchange(ref s_factory, p, IntPtr.Zero) != IntPtr.Zero)
                        Marshal.Release(p);
                }
                return (IWICImagingFactory*)s_factory;
            }
        }

        /// <summary>Throws VelroNexException, with ErrorFormatter's text, for a failed HRESULT.</summary>
        internal static void Check(int hr)
        {
            if (hr < 0)
                throw new VelroNexException(ErrorFormatter.FromHR(hr), hr);
        }

        internal static void Release(void* p)
        {
            if (p != null)
                Marshal.Release((IntPtr)p);
        }

        internal static IWICBitmapSource* AddRef(IWICBitmapSource* p)
        {
            Marshal.AddRef((IntPtr)p);
            return p;
        }

        /// <summary>Returns obj when hr succeeded; otherwise releases obj and throws.</summary>
        static void* Done(void* obj, int hr)
        {
            if (hr < 0)
                Release(obj);
            Check(hr);
            return obj;
        }

        /// <summary>New reference to interface iid of the object behind a wrapper, or null for none.</summary>
        internal static void* Query(object rcw, Guid iid)
        {
            if (rcw == null)
                return null;
            IntPtr unknown = Marshal.GetIUnknownForObject(rcw), p;
            try { Check(Marshal.QueryInterface(unknown, ref iid, out p)); }
            finally { Marshal.Release(unknown); }
            return (void*)p;
        }

        /// <summary>Borrowed pointer held by src.m_pBitmapSrc; throws ArgumentException if src is disposed.</summary>
        internal static IWICBitmapSource* Source(LfBitmapSource src)
        {
            if (src == null)
                throw new ArgumentNullException("source");
            if (!src.m_pBitmapSrc)
                throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");
            // The wrapper keeps its own reference, so the pointer stays valid while src holds it.
            IWICBitmapSource* p = src.m_pBitmapSrc.GetInterface();
            Release(p);
            return p;
        }

        /// <summary>New source scaled to width x height: Fant interpolation, or nearest neighbour.</summary>
        internal static IWICBitmapSource* Scale(IWICBitmapSource* src, int width, int height, bool interpolate)
        {
            IWICBitmapScaler* s;
            Check(Factory->CreateBitmapScaler(&s));
            return (IWICBitmapSource*)Done(s, s->Initialize(src, (uint)width, (uint)height, interpolate ? 3 : 0));
        }

        /// <summary>New source flipped/rotated by WICBitmapTransformOptions bits (Rotate90 = 1, 180 = 2, 270 = 3, FlipHorizontal = 8, FlipVertical = 16).</summary>
        internal static IWICBitmapSource* FlipRotate(IWICBitmapSource* src, int wicTransformOptions)
        {
            IWICBitmapFlipRotator* f;
            Check(Factory->CreateBitmapFlipRotator(&f));
            return (IWICBitmapSource*)Done(f, f->Initialize(src, wicTransformOptions));
        }

        internal static IWICBitmapSource* Clip(IWICBitmapSource* src, int x, int y, int width, int height)
        {
            IWICBitmapClipper* c;
            WICRect r = new WICRect(new Int32Rect(x, y, width, height));
            Check(Factory->CreateBitmapClipper(&c));
            return (IWICBitmapSource*)Done(c, c->Initialize(src, &r));
        }

        internal static IWICBitmapSource* Convert(IWICBitmapSource* src, PixelFormat format)
        {
            return Convert(src, format, null);
        }

        /// <summary>
        /// New source in format. An indexed format is reached through Bgra32, so colours rather than
        /// another palette's indices carry over, and uses palette, or when that is null an optimal
        /// palette of the format's size; that reserves a transparent entry, which pixels under half
        /// opacity take, when the source has transparent pixels.
        /// </summary>
        internal static IWICBitmapSource* Convert(IWICBitmapSource* src, PixelFormat format, LfBitmapPalette palette)
        {
            Guid id = FormatId(format);
            if (!IsIndexed(format))
                return FormatIndex(src) == Array.IndexOf(LfBitmapSource.PixelFormatTable, format) ? AddRef(src) : Converter(src, &id, null, 0);
            IWICBitmapSource* bgra = Convert(src, PixelFormats.Bgra32, null);
            IWICPalette* pal = null;
            try
            {
                int transparent = 0;
                if (palette != null)
                    pal = MakePalette(palette);
                else
                {
                    transparent = HasTransparency(src, bgra) ? 1 : 0;
                    IWICPalette* optimal = NewPalette();
                    pal = (IWICPalette*)Done(optimal, optimal->InitializeFromBitmap(bgra, 1u << format.BitsPerPixel, transparent));
                }
                return Converter(bgra, &id, pal, transparent * 50.0);
            }
            finally
            {
                Release(pal);
                Release(bgra);
            }
        }

        static IWICBitmapSource* Converter(IWICBitmapSource* src, Guid* format, IWICPalette* palette, double alphaThresholdPercent)
        {
            IWICFormatConverter* c;
            Check(Factory->CreateFormatConverter(&c));
            // No dithering, WICBitmapPaletteTypeCustom (the palette given).
            return (IWICBitmapSource*)Done(c, c->Initialize(src, format, 0, palette, alphaThresholdPercent, 0));
        }

        /// <summary>
        /// Whether any pixel of src, read as bgra, is less than opaque; a format of the table without
        /// alpha or a palette is opaque throughout and isn't read.
        /// </summary>
        static bool HasTransparency(IWICBitmapSource* src, IWICBitmapSource* bgra)
        {
            int index = FormatIndex(src);
            if (index >= 0 && !HasAlpha(LfBitmapSource.PixelFormatTable[index]) && !IsIndexed(LfBitmapSource.PixelFormatTable[index]))
                return false;
            uint w, h;
            Check(bgra->GetSize(&w, &h));
            byte[] p = ReadBgra32(bgra, new Int32Rect(0, 0, (int)w, (int)h));
            for (int i = 3; i < p.Length; i += 4)
                if (p[i] != 255)
                    return true;
            return false;
        }

        /// <summary>32bpp BGRA copy (not premultiplied) of src's pixels, stride width * 4.</summary>
        internal static byte[] CopyBgra32(LfBitmapSource src, out int width, out int height)
        {
            IWICBitmapSource* s = Source(src);
            uint w, h;
            Check(s->GetSize(&w, &h));
            width = (int)w;
            height = (int)h;
            return ReadBgra32(s, new Int32Rect(0, 0, width, height));
        }

        /// <summary>32bpp BGRA copy of a rectangle of src, stride rect.Width * 4.</summary>
        internal static byte[] ReadBgra32(IWICBitmapSource* src, Int32Rect rect)
        {
            IWICBitmapSource* c = Convert(src, PixelFormats.Bgra32);
            try
            {
                int stride;
                return Pixels(c, rect, 32, out stride);
            }
            finally { Release(c); }
        }

        /// <summary>Copy of a rectangle of src at bitsPerPixel, rows packed to whole bytes.</summary>
        internal static byte[] Pixels(IWICBitmapSource* src, Int32Rect rect, int bitsPerPixel, out int stride)
        {
            stride = (rect.Width * bitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * rect.Height];
            WICRect r = new WICRect(rect);
            fixed (byte* p = pixels)
                Check(src->CopyPixels(&r, (uint)stride, (uint)pixels.Length, p));
            return pixels;
        }

        /// <summary>
        /// Realizes result into a new IWICBitmap (as Bgra32 when PixelFormatTable lacks its format),
        /// attaches it to target and stats target; releases result.
        /// </summary>
        internal static void Attach(LfBitmapSource target, IWICBitmapSource* result, double dpiX, double dpiY)
        {
            try
            {
                if (FormatIndex(result) < 0)
                {
                    IWICBitmapSource* c = Convert(result, PixelFormats.Bgra32);
                    Release(result);
                    result = c;
                }
                Bind(target, Copy(result), dpiX, dpiY);
            }
            finally { Release(result); }
        }

        /// <summary>New IWICBitmap holding a copy of src's pixels and palette.</summary>
        internal static IWICBitmap* Copy(IWICBitmapSource* src)
        {
            IWICBitmap* b;
            Check(Factory->CreateBitmapFromSource(src, CacheOnLoad, &b));
            return b;
        }

        /// <summary>As Attach, keeping result's own resolution.</summary>
        internal static void Attach(LfBitmapSource target, IWICBitmapSource* result)
        {
            double x = 0, y = 0;
            result->GetResolution(&x, &y); // a failure leaves 0, which Bind treats as 96
            Attach(target, result, x, y);
        }

        /// <summary>New IWICBitmap holding a copy of BGRA32 pixels (stride width * 4), then as Attach.</summary>
        internal static void AttachBgra32(LfBitmapSource target, byte[] pixels, int width, int height, double dpiX, double dpiY)
        {
            AttachPixels(target, pixels, width, height, width * 4, PixelFormats.Bgra32, null, dpiX, dpiY);
        }

        internal static void AttachPixels(LfBitmapSource target, byte[] pixels, int width, int height, int stride, PixelFormat format, LfBitmapPalette palette, double dpiX, double dpiY)
        {
            fixed (byte* p = pixels)
                Bind(target, FromMemory(p, width, height, stride, pixels.Length, format, palette), dpiX, dpiY);
        }

        /// <summary>
        /// Gives bitmap its resolution (96 where not positive), makes it target's pixels (and a writeable
        /// bitmap's backing bitmap), then re-reads target's properties; releases bitmap.
        /// </summary>
        internal static void Bind(LfBitmapSource target, IWICBitmap* bitmap, double dpiX, double dpiY)
        {
            try
            {
                Check(bitmap->SetResolution(dpiX > 0 ? dpiX : 96, dpiY > 0 ? dpiY : 96));
                LfWriteableBitmap writeable = target as LfWriteableBitmap;
                if (writeable != null)
                    writeable.AttachBitmap(bitmap);
                target.m_pBitmapSrc.Release();
                target.m_pBitmapSrc.Attach((IWICBitmapSource*)bitmap);
            }
            finally { Release(bitmap); }
            target.StatImage();
        }

        /// <summary>New zero-filled bitmap; an indexed format gets palette.</summary>
        internal static IWICBitmap* Create(int width, int height, PixelFormat format, LfBitmapPalette palette)
        {
            Guid id = FormatId(format);
            IWICBitmap* b;
            Check(Factory->CreateBitmap((uint)width, (uint)height, &id, CacheOnLoad, &b));
            return WithPalette(b, format, palette);
        }

        /// <summary>New bitmap holding a copy of the memory; an indexed format gets palette.</summary>
        internal static IWICBitmap* FromMemory(byte* data, int width, int height, int stride, int size, PixelFormat format, LfBitmapPalette palette)
        {
            Guid id = FormatId(format);
            IWICBitmap* b;
            Check(Factory->CreateBitmapFromMemory((uint)width, (uint)height, &id, (uint)stride, (uint)size, data, &b));
            return WithPalette(b, format, palette);
        }

        static IWICBitmap* WithPalette(IWICBitmap* bitmap, PixelFormat format, LfBitmapPalette palette)
        {
            if (palette != null && IsIndexed(format))
            {
                try { SetPalette(bitmap, palette); }
                catch { Release(bitmap); throw; }
            }
            return bitmap;
        }

        internal static void SetPalette(IWICBitmap* bitmap, LfBitmapPalette palette)
        {
            IWICPalette* p = MakePalette(palette);
            try { Check(bitmap->SetPalette(p)); }
            finally { Release(p); }
        }

        static IWICPalette* NewPalette()
        {
            IWICPalette* p;
            Check(Factory->CreatePalette(&p));
            return p;
        }

        /// <summary>New WIC palette: the fixed one of palette's type, or its custom colours.</summary>
        internal static IWICPalette* MakePalette(LfBitmapPalette palette)
        {
            IWICPalette* p = NewPalette();
            if (palette.m_type != LfBitmapPaletteType.Custom)
                return (IWICPalette*)Done(p, p->InitializePredefined((int)palette.m_type, 0));
            uint[] colors = new uint[palette.m_colors.Count];
            for (int i = 0; i < colors.Length; i++)
            {
                Color c = palette.m_colors[i];
                colors[i] = (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B);
            }
            fixed (uint* pc = colors)
                return (IWICPalette*)Done(p, p->InitializeCustom(pc, (uint)colors.Length));
        }

        static readonly PixelFormat[] s_grays = { PixelFormats.BlackWhite, PixelFormats.Gray2, PixelFormats.Gray4, PixelFormats.Gray8 };

        /// <summary>
        /// The palette of src, else of decoder (when given), built as an LfiPaletteInfo block for
        /// TranslatePalette; without one, the fixed palette a gray format implies, else null.
        /// </summary>
        internal static LfBitmapPalette Palette(IWICBitmapSource* src, IWICBitmapDecoder* decoder, PixelFormat format)
        {
            IWICPalette* p = NewPalette();
            try
            {
                if (src->CopyPalette(p) >= 0 || decoder != null && decoder->CopyPalette(p) >= 0)
                {
                    uint count;
                    int type, alpha;
                    Check(p->GetColorCount(&count));
                    Check(p->GetType(&type));
                    Check(p->HasAlpha(&alpha));
                    byte* block = stackalloc byte[4 + 4 * 256];
                    LfiPaletteInfo* info = (LfiPaletteInfo*)block;
                    info->type = (byte)(type == 1 ? (int)LfBitmapPaletteType.Custom : type); // a median-cut palette is a custom colour list
                    info->hasAlpha = (byte)(alpha != 0 ? 1 : 0);
                    Check(p->GetColors(Math.Min(count, 256u), (uint*)(block + 4), &count));
                    info->colorCount = (ushort)count;
                    return LfBitmapSource.TranslatePalette(info);
                }
            }
            finally { Release(p); }
            int gray = Array.IndexOf(s_grays, format);
            // FixedBW = 2, FixedGray4 = 10, FixedGray16 = 11, FixedGray256 = 12.
            return gray < 0 ? null : new LfBitmapPalette(gray == 0 ? LfBitmapPaletteType.FixedBW : (LfBitmapPaletteType)(9 + gray));
        }

        /// <summary>Whether the format carries an alpha channel.</summary>
        internal static bool HasAlpha(PixelFormat f)
        {
            return f == PixelFormats.Bgra32 || f == PixelFormats.Pbgra32 || f == PixelFormats.Rgba64 || f == PixelFormats.Prgba64
                || f == PixelFormats.Rgba128Float || f == PixelFormats.Prgba128Float;
        }

        internal static bool IsIndexed(PixelFormat format)
        {
            return format == PixelFormats.Indexed1 || format == PixelFormats.Indexed2 || format == PixelFormats.Indexed4 || format == PixelFormats.Indexed8;
        }

        // Last byte of each GUID_WICPixelFormat* in LfBitmapSource.PixelFormatTable order; all share
        // 6fddc324-4e03-4bfe-b185-3d77768dc9xx.
        static readonly byte[] s_formatIds = { 0x05, 0x0c, 0x0f, 0x08, 0x0e, 0x0d, 0x04, 0x03, 0x10, 0x14, 0x09, 0x0a, 0x1c, 0x0b, 0x06, 0x11, 0x07, 0x01, 0x02, 0x1a, 0x17, 0x1b, 0x15, 0x19, 0x16 };

        static Guid FormatGuid(int index)
        {
            return new Guid(0x6fddc324, 0x4e03, 0x4bfe, 0xb1, 0x85, 0x3d, 0x77, 0x76, 0x8d, 0xc9, s_formatIds[index]);
        }

        /// <summary>The WIC GUID of a PixelFormatTable format; FormatException for any other.</summary>
        internal static Guid FormatId(PixelFormat format)
        {
            int i = Array.IndexOf(LfBitmapSource.PixelFormatTable, format);
            if (i < 0)
                throw new FormatException("Unsupported pixel format.");
            return FormatGuid(i);
        }

        /// <summary>Position of src's pixel format in PixelFormatTable, or -1.</summary>
        internal static int FormatIndex(IWICBitmapSource* src)
        {
            Guid id;
            Check(src->GetPixelFormat(&id));
            for (int i = 0; i < s_formatIds.Length; i++)
                if (FormatGuid(i) == id)
                    return i;
            return -1;
        }

        /// <summary>Size, resolution (96 where unset) and format (Bgra32 where the table lacks it, as Attach stores it).</summary>
        internal static PixelFormat Stat(IWICBitmapSource* src, out int width, out int height, out double dpiX, out double dpiY)
        {
            uint w, h;
            double x, y;
            Check(src->GetSize(&w, &h));
            Check(src->GetResolution(&x, &y));
            width = (int)w;
            height = (int)h;
            dpiX = x > 0 ? x : 96;
            dpiY = y > 0 ? y : 96;
            int i = FormatIndex(src);
            return i < 0 ? PixelFormats.Bgra32 : LfBitmapSource.PixelFormatTable[i];
        }

        /// <summary>
        /// Opens a decoder over the file at path or, when path is null, over bytes (or size bytes at
        /// data), runs use on it and releases it; the memory stays pinned until then.
        /// </summary>
        internal static T Decode<T>(string path, byte[] bytes, byte* data, int size, DecoderUse<T> use)
        {
            IWICStream* s = null;
            IWICBitmapDecoder* d = null;
            fixed (byte* pb = bytes)
            {
                try
                {
                    if (path != null)
                    {
                        fixed (char* name = path)
                            Check(Factory->CreateDecoderFromFilename(name, null, 0x80000000 /* GENERIC_READ */, 0, &d));
                    }
                    else
                    {
                        Check(Factory->CreateStream(&s));
                        Check(bytes != null ? s->InitializeFromMemory(pb, (uint)bytes.Length) : s->InitializeFromMemory(data, (uint)size));
                        Check(Factory->CreateDecoderFromStream(s, null, 0, &d));
                    }
                    return use(d);
                }
                finally
                {
                    Release(d);
                    Release(s);
                }
            }
        }

        /// <summary>New reference to frame frameIndex of decoder; ArgumentOutOfRangeException past the count.</summary>
        internal static IWICBitmapSource* Frame(IWICBitmapDecoder* decoder, int frameIndex)
        {
            uint count;
            Check(decoder->GetFrameCount(&count));
            if (frameIndex < 0 || frameIndex >= count)
                throw new ArgumentOutOfRangeException("frameIndex");
            IWICBitmapSource* frame;
            Check(decoder->GetFrame((uint)frameIndex, &frame));
            return frame;
        }

        [DllImport("ole32.dll")]
        static extern int PropVariantClear(PROPVARIANT* value);

        /// <summary>A TIFF frame's Compression tag (259), or 0 when the frame's metadata doesn't hold it.</summary>
        internal static int TiffCompression(IWICBitmapSource* frame)
        {
            IWICMetadataQueryReader* reader;
            if (((IWICBitmapFrameDecode*)frame)->GetMetadataQueryReader(&reader) < 0)
                return 0;
            PROPVARIANT value = default(PROPVARIANT);
            try
            {
                int hr;
                fixed (char* name = "/ifd/{ushort=259}")
                    hr = reader->GetMetadataByName(name, &value);
                return hr >= 0 && value.vt == 18 /* VT_UI2 */ ? value.uiVal : 0;
            }
            finally
            {
                PropVariantClear(&value);
                Release(reader);
            }
        }

        /// <summary>The rest of stream from its position; a seekable stream is put back there, so it can be read again.</summary>
        internal static byte[] ReadAll(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("streamSource");
            long start = stream.CanSeek ? stream.Position : 0;
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            if (stream.CanSeek)
                stream.Position = start;
            return copy.ToArray();
        }

        /// <summary>
        /// Runs use on the address of element offset of a pinned one-dimensional array of primitive
        /// values and the byte count from there to the end.
        /// </summary>
        internal static void Pinned(Array pixels, int offset, Action<IntPtr, int> use)
        {
            if (pixels == null)
                throw new ArgumentNullException("pixels");
            if (pixels.Rank != 1)
                throw new ArgumentException("The array must be one-dimensional.", "pixels");
            if (offset < 0 || offset > pixels.Length)
                throw new ArgumentOutOfRangeException("offset");
            int bytes = Buffer.ByteLength(pixels);
            int skip = pixels.Length == 0 ? 0 : bytes / pixels.Length * offset;
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try { use(handle.AddrOfPinnedObject() + skip, bytes - skip); }
            finally { handle.Free(); }
        }
    }
}
