/*
 * Names the stages of the first level's boss fight, from Start to the fire floor moving.
 */
namespace MideRo.Logics.Boss
{
    public enum BossFirstLevelStates
    {
        Start,
        ReadyForLoopAttack,
        SpawnedFist,
        DespawnedFist,
        FireFloorUpwards,
        FireFloorDownwards
    }
}
