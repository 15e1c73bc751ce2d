/*
 * Plain data holder of per-tile flags and optional heights with public fields; the editor id list
 * starts null.
 */
using System.Collections.Generic;

namespace MideRo.Logics.Simplified
{
	public class TileSimplified
	{
		public bool IsJumpingPlace;
		public bool IsBlockedByCrate;
		public float? FloatingGroundY;
		public bool IsFloatingGround;
		public float? UnblockLevel;
		public bool IsFloatingGroundDueToCrates;
		public List<int> CrateBoundEditorId;
	}
}
