/*
 * Identifies each sound the game can trigger. The prefix groups them, and explicit values start
 * each group at its own base. AmbientMusic is 0 and the seven footstep sounds take 1 to 7
 * implicitly.
 */
namespace MideRo.Audio
{
    public enum SoundActionItem
    {
        AmbientMusic,

        BPlayerFootStepsGrass,
        BPlayerFootStepsConcrete,
        BPlayerFootStepsWaterSplash,
        BPlayerFootStepsDirt,

        BPlayerFootStepsSand,
        BPlayerFootStepsSnow,
        BPlayerFootStepsWood,

        /// <summary>
        /// Fixed values from here on keep later numbers stable when members are added. Adding three
        /// more implicit members above this line would push one to 10, duplicating
        /// BPlayerGetDiamond.
        /// </summary>
        BPlayerGetDiamond = 10,
        BPlayerGetItem = 11,

        BPlayerAttack = 20,
        BPlayerGotHit = 21,
        BPlayerCrushCrate = 22,

        BPlayerCheckpoint = 23,
        BPlayerCrateBoom = 24,
        BPlayerEndLevel = 25,


        BMenuChangeHighlighted = 100,
        BMenuChooseHighlighted = 101,

        BCommonEnemyDeath = 102,

        /// <summary>
        /// Object sounds sit in the 200s, ten apart for the idle loops and then 251 to 253.
        /// </summary>
        OBonFireIdle = 200,
        OMillWindIdle = 210,
        OMillWaterIdle = 220,
        OTreesWindIdle = 230,
        OTrainIdle = 240,

        OFistCrush = 251,

        OStoneWizard = 252,
        OFistMove = 253,

        /// <summary>
        /// The 1000 range holds the positioned level sounds the AudioLevel classes pass to
        /// Play3DSound and PlayContinuously.
        /// </summary>
        MOwl = 1000,
        MLava = 1001,
        MMill = 1002,
        MWindAndWater = 1003,
        MRiverUnderBridge = 1004,
        MLake = 1005,
        MGhostDeath1 = 1006,
        MGhostDeath2 = 1007,
        MHealerDeath = 1008,
        MBossPain = 1009,
        MDoorMoving = 1011,
        MSpellCircle = 1012,
        MColumnMoving = 1013,
        MWolf = 1014,
        MPeacock = 1015,
        MRay = 1016,
        MSkeletonHands = 1017,
        MTeleport = 1018,
        MAlligator = 1019
    }
}
