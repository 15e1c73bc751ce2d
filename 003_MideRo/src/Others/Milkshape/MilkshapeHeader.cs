namespace MideRo.Others.Milkshape
{
	/// <summary>
	/// Header to MS3D model
	/// </summary>
	public class MilkshapeHeader
	{
		public char[] id;
		public int version;
	}
}
