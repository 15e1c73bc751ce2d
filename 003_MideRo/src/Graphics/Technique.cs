/*
 * Names the shader techniques a model can be drawn with; IDrawableModel.DrawModel takes one of
 * them.
 */
namespace MideRo.Graphics
{
    public enum Technique
    {
        TexturedNoShading,
        FakeLightShaft,
        Textured,
        TexturedShadowed,
        TexturedBM,
        TexturedShadowedBM_30,
        TexturedWithLights
    }
}
