/*
 * Names the bloom presets, from Subtle through the size and saturation variants to SuperBright.
 */
namespace MideRo.Graphics.PostProcessing
{
    public enum BloomPresets
    {
        Subtle,
        VSmall,
        Small,
        Medium,
        High,
        VHigh,
        Soft,
        Desaturated,
        Saturated,
        SuperBright,
    };
}
