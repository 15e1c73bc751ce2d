namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Represents an animation key for positions.
	/// </summary>
	public class MilkshapePositionKey
	{
		// These are dealt with as float arrays because 
		// they are read in as binary off a file, and
		// it's easier to parse them as float[] arrays.
		public float time;
		/// <summary>
		/// The position array is filled by whatever reads the file; this class never checks its
		/// length.
		/// </summary>
		public float[] position;

	}
}
