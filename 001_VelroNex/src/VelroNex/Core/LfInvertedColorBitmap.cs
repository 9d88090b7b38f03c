using System.Runtime.CompilerServices;
using msclr;
using VelroNex;

namespace VelroNex.Core {
	/// <summary>
	/// Core counterpart of LfiInvertedColorBitmap; only its parameterless constructor is shown
	/// here.
	/// </summary>
	public class LfInvertedColorBitmap : LfBitmapSource {
        protected LfInvertedColorBitmap() {}
    }
}
