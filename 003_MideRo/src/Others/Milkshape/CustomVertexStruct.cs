/*
 * Describes a skinned vertex with position, normal, two texture coordinates and bone data, plus
 * the element table that tells XNA where each field lies.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Others.Milkshape
{
	public struct CustomVertexStruct
	{
		public Vector3 Position;
		public Vector3 Normal;
		public Vector2 texCoord1;
		public Vector2 texCoord2;
		public Vector4 boneIDs;
		public Vector4 boneWeights;
		public int boneID;

		/// <summary>
		/// Offsets are running byte sums of the fields in declaration order, e.g. boneWeights
		/// starts at 12+12+8+8+16 = 56, so reordering or resizing a field means updating them here.
		/// </summary>
		public static VertexElement[] VertexElements = new VertexElement[]{
			new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
			new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
			new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
			new VertexElement(32, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1),
			new VertexElement(40, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 0),
			new VertexElement(56, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
			new VertexElement(72, VertexElementFormat.Byte4, VertexElementUsage.BlendIndices, 1),
		};

	}

}
