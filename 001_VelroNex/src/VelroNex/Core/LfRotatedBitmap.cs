using System.Runtime.CompilerServices;
using msclr;
using VelroNex;

namespace VelroNex.Core {
    /// <summary>
    /// Core counterpart of LfiRotatedBitmap; only its parameterless constructor is shown here.
    /// </summary>
    public class LfRotatedBitmap : LfBitmapSource {
        protected LfRotatedBitmap() {}
    }
}
