using System;

namespace VelroNex {
    /// <summary>
    /// A set of flags that specifies whether interpolation is allowed.
    /// </summary>
    /// <remarks>
    /// Resizing an image requires interpolation because it is impossible to exactly map all source pixels to a smaller
    /// or larger number of destination pixels. Depending on whether interpolation is allowed, LfiResizedBitmap may use
    /// a faster weighted-fit algorithm to resize the image rather than an interpolation method.
    /// </remarks>
    [Flags]
    public enum LfiResizeOptions {
        /// <summary>
        /// Specifies that no interpolation is allowed.
        /// </summary>
        None = 0,

        /// <summary>
        /// Specifies that interpolation is allowed.
        /// </summary>
        AllowInterpolation = 0x1
    }
}
