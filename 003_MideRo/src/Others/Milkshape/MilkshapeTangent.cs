using Microsoft.Xna.Framework;

namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Provides tangents
	/// </summary>
	public class MilkshapeTangent
	{
		/// <summary>
		/// Vector3 is a struct, so both tangents start as zero vectors until assigned.
		/// </summary>
		public Vector3 tangentIn;
		public Vector3 tangentOut;
	}

}
