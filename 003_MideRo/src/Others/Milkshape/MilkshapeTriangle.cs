namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Represents a triangle in this Milkshape3D object.
	/// </summary>
	public class MilkshapeTriangle
	{

		public short flags;
		/// <summary>
		/// The indices are short, so a triangle can only reference vertices 0 to 32767.
		/// </summary>
		public short[] vertexIndices;
		public float[][] vertexNormals;
		public float[] s;
		public float[] t;
		public byte smoothingGroup;
		public byte groupIndex;

	}
}
