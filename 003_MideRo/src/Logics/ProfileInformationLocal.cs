/*
 * Extends the shared profile data with local progress: the current level id, diamond counts keyed
 * by level and a bonus unlock flag, plus string tag constants.
 */
using System.Collections.Generic;
using MideRo.World;
using PlatformerServices.Domain.Data;

namespace MideRo.Logics
{
	public class ProfileInformationLocal : ProfileInformation
	{
		public const string CurrentLevelIdTag = "currentLevelId";
		public const string DiamondsPerLevelTag = "diamondsPerLevel";
		public const string IsBonusLevelUnlockedTag = "bonusEnabled";

		public int CurrentLevelId { get; set; }
		public Dictionary<LevelEnum, int> DiamondsPerLevel { get; set; }
		public bool IsBonusLevelUnlocked { get; set; }
	}
}
