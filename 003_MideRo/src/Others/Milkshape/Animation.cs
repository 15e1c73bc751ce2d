/*
 * Holds one animation's frame range and the kind of animation it is.
 */
namespace MideRo.Others.Milkshape
{
	public class Animation
	{
		#region Public Properties
		public int StartFrame { get; set; }
		public int EndFrame { get; set; }
		public AnimationKinds AnimationKind { get; set; }
		#endregion
	}

}
