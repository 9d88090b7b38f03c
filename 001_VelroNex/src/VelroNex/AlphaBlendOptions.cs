namespace VelroNex
{
    /// <summary>
    /// This struct contains advanced options for image rendering.
    /// </summary>
    public struct AlphaBlendOptions
    {
        /// <summary>
        /// The fields default to false, so a default instance neither negates the mask nor disables
        /// double rendering.
        /// </summary>
        private bool m_negateMask;
        /// <summary>
        /// Gets or sets a value indicating whether the bitmap source to be rendered
        /// is masked for opacity.
        /// </summary>
        /// <remarks>
        /// If source is Indexed1, the value of this property is this expression: !source.IsBlackZero,
        /// in which source.IsBlackZero is always true for an Indexed1 bitmap source.
        /// 
        /// If source has alpha, this value of this property derives from source.
        /// In the case of palletized alpha, the value of the property is this expression:
        /// !source.IsBlackZero.  For straightforward bgra, this property is false.
        /// 
        /// If source is neither of the above, this value must be explicitly set by the user.
        /// </remarks>
        public bool NegateMask
        {
            get { return m_negateMask; }
            set { m_negateMask = value; }
        }

        private bool m_disableDoubleRendering;
        /// <summary>
        /// Gets or sets a value indicating whether the source image must be rendered once 
        /// for the mask and later as the masked image. 
        /// </summary>
        /// <remarks>It is more efficient, but also uses more memory,
        /// to render only once, since the work done in rendering the source can then be reused
        /// for both parts of the renders necessary for TransparentColorBitmapSource.
        /// By default, the source image is rendered and cached by the AlphaBlendedBitmapSource.
        /// </remarks>
        public bool DisableDoubleRendering
        {
            get { return m_disableDoubleRendering; }
            set { m_disableDoubleRendering = value; }
        }
    }
}
