/*
 * Describes a vertex carrying a position and two pairs of texture coordinates. Its declaration
 * tells the graphics device where each field lies in the 28-byte record.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics
{
    /// <summary>
    /// A vertex with a position and two sets of texture coordinates (TEXCOORD0 and TEXCOORD1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VertexPositionDualTexture : IVertexType
    {
        /// <summary>
        /// The field order must match the offsets below: Position takes bytes 0 to 11,
        /// TextureCoordinate0 takes 12 to 19, and TextureCoordinate1 takes 20 to 27.
        /// </summary>
        public Vector3 Position;
        public Vector2 TextureCoordinate0;
        public Vector2 TextureCoordinate1;

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(20, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1));

        public VertexPositionDualTexture(Vector3 position, Vector2 textureCoordinate0, Vector2 textureCoordinate1)
        {
            Position = position;
            TextureCoordinate0 = textureCoordinate0;
            TextureCoordinate1 = textureCoordinate1;
        }

        /// <summary>
        /// The interface property hands the device the one shared static declaration rather than
        /// building one per vertex.
        /// </summary>
        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }
}
