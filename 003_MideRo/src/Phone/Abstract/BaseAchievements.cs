/*
 * Gathers the achievement identifier strings as compile-time constants on an abstract class, so
 * the class serves only as a container for these names and is never instantiated. Strings like
 * these are what the Android achievements class takes as achievementCode when unlocking or
 * incrementing.
 */
namespace MideRo.Phone.Abstract
{
    abstract class BaseAchievements
    {
        /// <summary>
        /// One identifier per numbered level, from 1 through 8. Being const, each value is copied
        /// into calling code when that code is compiled, so changing a value needs that code
        /// rebuilt.
        /// </summary>
        public const string Level1Achievement = "YOUR_LEVEL1_ACHIEVEMENT_ID";
        public const string Level2Achievement = "YOUR_LEVEL2_ACHIEVEMENT_ID";
        public const string Level3Achievement = "YOUR_LEVEL3_ACHIEVEMENT_ID";
        public const string Level4Achievement = "YOUR_LEVEL4_ACHIEVEMENT_ID";
        public const string Level5Achievement = "YOUR_LEVEL5_ACHIEVEMENT_ID";
        public const string Level6Achievement = "YOUR_LEVEL6_ACHIEVEMENT_ID";
        public const string Level7Achievement = "YOUR_LEVEL7_ACHIEVEMENT_ID";
        public const string Level8Achievement = "YOUR_LEVEL8_ACHIEVEMENT_ID";
        /// <summary>
        /// Identifiers for the bonus level, for finishing the game, for unlocking the bonus level
        /// and for a time on the final level.
        /// </summary>
        public const string LevelBonusAchievement = "YOUR_LEVEL_BONUS_ACHIEVEMENT_ID";
        public const string EndGameAchievement = "YOUR_END_GAME_ACHIEVEMENT_ID";
        public const string UnlockedBonusLevelAchievement = "YOUR_UNLOCKED_BONUS_LEVEL_ACHIEVEMENT_ID";
        public const string FinalLevelTimeAchievement = "YOUR_FINAL_LEVEL_TIME_ACHIEVEMENT_ID";
        /// <summary>
        /// From here on, each identifier belongs to a named in-game feat rather than to a level.
        /// </summary>
        public const string NinjaInPursuitAchievement = "YOUR_NINJA_IN_PURSUIT_ACHIEVEMENT_ID";
        public const string FistOfFuryAchievement = "YOUR_FIST_OF_FURY_ACHIEVEMENT_ID";
        public const string SixOfHeartsAchievement = "YOUR_SIX_OF_HEARTS_ACHIEVEMENT_ID";
        public const string DisinfestationAchievement = "YOUR_DISINFESTATION_ACHIEVEMENT_ID";
        public const string ExorcistAchievement = "YOUR_EXORCIST_ACHIEVEMENT_ID";
        public const string PestControlAchievement = "YOUR_PEST_CONTROL_ACHIEVEMENT_ID";
        public const string BombermanAchievement = "YOUR_BOMBERMAN_ACHIEVEMENT_ID";
        public const string ChessmasterAchievement = "YOUR_CHESSMASTER_ACHIEVEMENT_ID";
        public const string TreasurerAchievement = "YOUR_TREASURER_ACHIEVEMENT_ID";
        public const string CarpenterAchievement = "YOUR_CARPENTER_ACHIEVEMENT_ID";
        public const string CrockSlalomAchievement = "YOUR_CROCK_SLALOM_ACHIEVEMENT_ID";
        public const string RailRaiderAchievement = "YOUR_RAIL_RAIDER_ACHIEVEMENT_ID";
        public const string DropDeadAchievement = "YOUR_DROP_DEAD_ACHIEVEMENT_ID";
        public const string SecretOfSarcophagusAchievement = "YOUR_SECRET_OF_SARCOPHAGUS_ACHIEVEMENT_ID";
        public const string MagesMazeAchievement = "YOUR_MAGES_MAZE_ACHIEVEMENT_ID";
    }
}
