/*
 * Gives a particle element an array of billboard vertices that can be read and replaced.
 */
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Abstract
{
    interface IParticlesElement
    {
        VertexPositionTexture[] BillboardVertices { get; set; }
    }
}
