using System;
using VelroNex;

// Opens the image file named on the command line, prints its first frame's size and format, and
// makes a half-size copy of it. Needs Windows (WPF and Windows Imaging Component) to run.
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: VelroNex.Example <image file>");
            return 2;
        }

        LfiBitmapDecoder decoder = new LfiBitmapDecoder(args[0]);
        Console.WriteLine("{0}: {1}, {2} frame(s)", args[0], decoder.ContainerFormat, decoder.Frames.Count);

        LfiBitmapFrame frame = decoder.Frames[0];
        Console.WriteLine("frame 0: {0} x {1} pixels, {2}, {3} x {4} dpi",
            frame.PixelWidth, frame.PixelHeight, frame.Format, frame.DpiX, frame.DpiY);

        using (LfiBitmapSource bitmap = frame.DecodeBitmap())
        using (LfiResizedBitmap half = new LfiResizedBitmap(bitmap, Math.Max(1, bitmap.PixelWidth / 2),
            Math.Max(1, bitmap.PixelHeight / 2), LfiResizeOptions.AllowInterpolation))
        {
            Console.WriteLine("resized: {0} x {1} pixels, {2}", half.PixelWidth, half.PixelHeight, half.Format);
        }
        return 0;
    }
}
