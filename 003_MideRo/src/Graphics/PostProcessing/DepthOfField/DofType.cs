/*
 * Selects a depth of field mode: None, two blur buffer variants or disc blur.
 */
namespace MideRo.Graphics.PostProcessing.DepthOfField
{
    public enum DofType
    {
        None,
        BlurBuffer,
        BlurBufferDepthCorrection,
        DiscBlur
    };
}
