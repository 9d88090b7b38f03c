using msclr;
using msclr.com;

namespace VelroNex.Core
{
    /// <summary>
    /// Only the protected constructor is declared.
    /// </summary>
    public class LfBorderAdjustedBitmap : LfBitmapSource
    {
        protected LfBorderAdjustedBitmap()
        {
        }
    }
}
