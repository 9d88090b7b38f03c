namespace VelroNex.Core
{
    using Microsoft.Win32;
    using msclr;
    using msclr.com;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Resources;
    using System.Windows.Threading;

    /// <summary>
    /// Only the protected constructor is shown, so instances come from derived types or other
    /// partial code.
    /// </summary>
    public class LfCroppedBitmap : LfBitmapSource
    {
        protected LfCroppedBitmap()
        {
        }
    }
}
