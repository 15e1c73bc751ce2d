/*
 * Holds the second boss fight's phases, the stages of a flaming tile and the boss model's pose.
 * The fight phases run through fists, three flame attacks, three laser attacks, a giant attack and
 * healing summoners.
 */
namespace MideRo.Logics.Boss
{
    public enum BossSecondLevelStates
    {
        Start,
        ReadyToSpawnFists,
        SpawnedFists,
        DespawnedFists,

        /// <summary>
        /// Flame and laser attacks each come in three numbered steps, and each step has a prepare
        /// or attack stage.
        /// </summary>
        PrepareFirstFlameCasting,
        PrepareSecondFlameCasting,
        PrepareThirdFlameCasting,
        ReadyForThreeFlameAttacks,
        AttackFirstFire,
        AttackSecondFire,
        AttackThirdFire,

        PrepareFirstLaserAttack,
        AttackFirstLaser,
        PrepareSecondLaserAttack,
        AttackSecondLaser,
        PrepareThirdLaserAttack,
        AttackThirdLaser,

        PrepareGiantAttack,
        GiantAttack,
        GiantAttackFinished,
        PrepareSummoners,
        SummonersHealBoss
    }

    /// <summary>
    /// A tile waits, is cast upon, then flames.
    /// </summary>
    public enum BossFlamingTileStage
    {
        WaitingForCasting,
        FlameCasting,
        Flaming
    }

    public enum BossModelStates
    {
        Standard,
        Casting
    }
}
