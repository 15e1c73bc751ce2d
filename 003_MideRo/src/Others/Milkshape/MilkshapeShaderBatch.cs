using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Represents a batch of vertices and bones for use with batch shader rendering.
	/// </summary>
	public class MilkshapeShaderBatch
	{

		/// <summary>
		/// The bones being used on this batch.
		/// </summary>
		public List<int> BoneIds = new List<int>();


		/// <summary>
		/// The vertices in this batch.
		/// </summary>
		public List<int> VertexIds = new List<int>();

	}
}
