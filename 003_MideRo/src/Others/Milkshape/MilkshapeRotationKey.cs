namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Represents an animation key for rotations.
	/// </summary>
	public class MilkshapeRotationKey
	{
		// These are dealt with as float arrays because 
		// they are read in as binary off a file, and
		// it's easier to parse them as float[] arrays.
		public float time;
		/// <summary>
		/// Rotation values are kept exactly as read, with no conversion to a matrix or quaternion
		/// here.
		/// </summary>
		public float[] rotation;
	}
}
