/*
 * Chooses the SSAO output to show: a shaded or flat composition, texture only, normals, or a raw
 * or blurred SSAO map.
 */
namespace MideRo.Graphics
{
    public enum SSAOStatus
    {
        ShadedComposition,
        FlatComposition,
        TextureOnly,
        NormalsMap,
        SSAOMap,
        SSAOMapBlurred
    }
}
