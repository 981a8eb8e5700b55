/*
 * Bit flags, so categories combine: Color|Effect is 10 and All is 15.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    [Flags]
    public enum ModifierCategory
    {
        None = 0,
        LightIntensity = 1 << 0,
        Color = 1 << 1,
        Custom = 1 << 2,
        Effect = 1 << 3,
        All = LightIntensity | Color | Custom | Effect,
    }
}
