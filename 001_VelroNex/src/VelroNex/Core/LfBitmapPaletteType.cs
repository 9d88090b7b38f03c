namespace VelroNex.Core
{
    /// <summary>
    /// Specifies a palette: a custom list of colours or one of the predefined palettes. The values are
    /// WIC's palette type numbers.
    /// </summary>
    public enum LfBitmapPaletteType
    {
        /// <summary>A custom list of colours.</summary>
        Custom = 0,
        /// <summary>Black and white.</summary>
        FixedBW = 2,
        /// <summary>8 colours, 2 levels per primary.</summary>
        FixedHalftone8 = 3,
        /// <summary>27 colours, 3 levels per primary.</summary>
        FixedHalftone27 = 4,
        /// <summary>64 colours, 4 levels per primary.</summary>
        FixedHalftone64 = 5,
        /// <summary>125 colours, 5 levels per primary.</summary>
        FixedHalftone125 = 6,
        /// <summary>216 colours, 6 levels per primary.</summary>
        FixedHalftone216 = 7,
        /// <summary>252 colours.</summary>
        FixedHalftone252 = 8,
        /// <summary>256 colours.</summary>
        FixedHalftone256 = 9,
        /// <summary>4 shades of gray.</summary>
        FixedGray4 = 10,
        /// <summary>16 shades of gray.</summary>
        FixedGray16 = 11,
        /// <summary>256 shades of gray.</summary>
        FixedGray256 = 12
    }
}
