using System;

namespace AdvancedColorPicker
{
    /// <summary>
    /// A flag specifying the type of color data represented by the gameObject to which this component belong.
    /// </summary>
    [Flags]
    public enum ColorType
    {
        /// <summary>
        /// Each member reuses the matching ColorValueType bit, so the two enums can be cast to each
        /// other without a lookup table.
        /// </summary>
        RGB_R = ColorValueType.RGB_R,
        RGB_G = ColorValueType.RGB_G,
        RGB_B = ColorValueType.RGB_B,

        HSV_H = ColorValueType.HSV_H,
        HSV_S = ColorValueType.HSV_S,
        HSV_V = ColorValueType.HSV_V,

        HSL_H = ColorValueType.HSL_H,
        HSL_S = ColorValueType.HSL_S,
        HSL_L = ColorValueType.HSL_L,
    }
}
