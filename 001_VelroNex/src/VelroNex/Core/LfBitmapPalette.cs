using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;

namespace VelroNex.Core
{
    /// <summary>
    /// Represents the LfBitmapPalette of a bitmap image.
    /// </summary>
    public sealed class LfBitmapPalette
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LfBitmapPalette" /> class based on one of 
        /// the predefined palettes in <see cref="LfBitmapPaletteType" />.
        /// </summary>
        /// <param name="type">
        /// The type of palette to create.
        /// </param>
        public LfBitmapPalette(LfBitmapPaletteType type)
        {
            // Palettes built from a predefined type leave Colors null.
            m_type = type;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="LfBitmapPalette" /> class 
        /// based on a collection of colors.
        /// </summary>
        /// <param name="colors">
        /// A collection of type <see cref="T:System.Collections.Generic.IList`1" /> that contains 
        /// <see cref="T:System.Windows.Media.Color" /> objects to add to a custom palette.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">The colors parameter is null.</exception>
        /// <exception cref="T:System.ArgumentException">
        /// The colors parameter has less than 1 or greater than 256 entries.
        /// </exception>
        public LfBitmapPalette(IList<Color> colors)
        {
            // The type is set before validation, but a failed check throws, so no instance
            // escapes.
            m_type = LfBitmapPaletteType.Custom;
            if (colors == null)
                throw new ArgumentNullException("colors");
            // An empty list and one longer than 256 entries are both rejected, which keeps the
            // size within what an 8-bit index can reach.
            if (colors.Count == 0 || colors.Count > 256)
                throw new ArgumentException("Palettes must have between 1 and 256 entries, inclusive.", "colors");

            // The colours are copied, so later changes to the caller's list do not affect the
            // palette.
            m_colors = new List<Color>(colors);
        }

        /// <summary>
        /// Gets a collection of the colors that the bitmap image uses
        /// for its palette.
        /// </summary>
        public IList<Color> Colors
        {
            get { return m_colors; }
        }
        /// <summary>
        /// These fields are internal, so other code in the assembly can change them after
        /// construction.
        /// </summary>
        internal IList<Color> m_colors;
        internal LfBitmapPaletteType m_type;

        /// <summary>
        /// Gets the type of palette, <see cref="LfBitmapPaletteType" />. 
        /// </summary>
        public LfBitmapPaletteType PaletteType
        {
            get
            {
                return m_type;
            }
        }
    }
}
