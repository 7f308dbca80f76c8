using System;

namespace AdvancedColorPicker
{
    /// <summary>
    /// A flags specifying the type of color value represented by the gameObject to which this component belong.
    /// </summary>
    [Flags]
    public enum ColorValueType
    {
        /// <summary>
        /// Alpha takes bit zero, so each channel bit from RGB_R up is a power of two at one or
        /// higher.
        /// </summary>
        Alpha = 1,

        /// <summary>
        /// Each channel has its own bit, so several channels combine with bitwise OR and are tested
        /// with HasFlag.
        /// </summary>
        RGB_R = 1 << 1,
        RGB_G = 1 << 2,
        RGB_B = 1 << 3,

        HSV_H = 1 << 4,
        HSV_S = 1 << 5,
        HSV_V = 1 << 6,

        HSL_H = 1 << 7,
        HSL_S = 1 << 8,
        HSL_L = 1 << 9,
    }
}
