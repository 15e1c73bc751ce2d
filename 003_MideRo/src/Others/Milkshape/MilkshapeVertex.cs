namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Represents a vertex in this milkshape object.
	/// </summary>
	public class MilkshapeVertex
	{

		public short flags;
		public float[] vertex;
		/// <summary>
		/// boneId is a C# char, which is a 16-bit value, not a single byte.
		/// </summary>
		public char boneId;
		public byte referenceCount;

		public int[] boneIDs;
		public int[] boneWeights;

	}
}
