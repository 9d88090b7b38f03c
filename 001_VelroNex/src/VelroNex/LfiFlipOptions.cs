using System;

namespace VelroNex {
    /// <summary>
    /// Supported flip options
    /// </summary>
    [Flags]
    public enum LfiFlipOptions {
        /// <summary>
        /// No flip options
        /// </summary>
        None = 0,

        /// <summary>
        /// Flips the pixels horizontally by swapping columns
        /// </summary>
        FlipHorizontal = 0x1,

        /// <summary>
        /// Flips the pixels vertically by swapping rows
        /// </summary>
        FlipVertical = 0x2
    }
}
