using System;

namespace VelroNex {
    /// <summary>
    /// A set of flags that specifies the allowed rotation options.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Rotating an image requires interpolation when the rotation angle is not a nice multiple of 90 degrees. Depending
    /// on whether it is allowed, LfiRotatedBitmap may use a faster algorithm to rotate the image rather than an
    /// interpolation method.
    /// </para>
    /// <para>
    /// Rotation with output dimensions equal to the input dimensions implicitly means cropping the corners of rotated
    /// image appropriately, depending on the rotation angle, leaving blank triangles three of which is white and the
    /// last one is white/transparent. Enable <see cref="LfiRotationOptions.AllowResize" /> in order to avoid cropping,
    /// and instead have the output image sized to fit the rotated image with no cropping with resulting edges filled
    /// with white/transparent based on original image format support for transparency.
    /// </para>
    /// <para>
    /// You may rotate a palette image (using <see cref="LfiRotationOptions.None" /> flags for performance reasons), but
    /// the resulting image type may not be palized depending on the underlying SDK caller target platform and/or
    /// decoder/encoder components available.
    /// </para>
    /// <para>
    /// Applying rotation is not recommended for bilevel images: the edges become jagged. To rotate bilevel images
    /// without jagged edges, enable <see cref="LfiRotationOptions.AllowInterpolation" />.
    /// </para>
    /// </remarks>
    [Flags]
    public enum LfiRotationOptions {
        /// <summary>
        /// No rotation options are enabled.
        /// </summary>
        None = 0,

        /// <summary>
        /// Specifies that resizing is allowed.
        /// </summary>
        AllowResize = 0x1,

        /// <summary>
        /// Specifies that interpolation is allowed, to be avoided in case stair-step edges is desired.
        /// </summary>
        AllowInterpolation = 0x2
    }
}
