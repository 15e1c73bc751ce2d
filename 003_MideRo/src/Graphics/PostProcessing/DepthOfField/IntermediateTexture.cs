/*
 * Pairs a pooled render target with the flag marking it borrowed.
 */
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.PostProcessing.DepthOfField
{
    public class IntermediateTexture
    {
        public RenderTarget2D RenderTarget;

        public bool InUse;
    }
}
