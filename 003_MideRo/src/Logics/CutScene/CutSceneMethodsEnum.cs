/*
 * Lists the commands a cut scene script can issue, grouped by hundreds: scene control from 0,
 * camera from 100, player and dialogue from 200, doodads from 300 and the father dwarf from 400.
 * Each group counts up implicitly from its base, so SetPlayerFacing is 201.
 */
namespace MideRo.Logics.CutScene
{
    public enum CutSceneMethodsEnum
    {
        Nothing,
        BeginScene,
        EndScene,

        Wait,

        BlendInScene,
        BlendOutScene,
        ForceTransparency,
        StopForceTransparency,

        SetSector,
        PlaySound,

        SetCamera = 100,
        MoveCamera,

        SetPlayerPosition = 200,
        SetPlayerFacing,
        SetPlayerAnimationLoop,
        MovePlayerToPosition,
        /// <summary>
        /// The speech commands, including the boss and father dwarf lines, belong to the player
        /// group.
        /// </summary>
        PlayerSay,
        SayClear,
        BossSay,
        FatherDwarfSay,

        PausePlayerAnimation,
        ResumePlayerAnimation,

        SetDoodad = 300,
        MoveDoodadToPosition,
        RotateDoodad,
        ChangeScale,

        SetFatherDwarfVisibility = 400,
        SetFatherDwarfPosition,
        SetFatherDwarfFacing,
        SetFatherDwarfAnimationLoop,
        MoveFatherDwarfToPosition
    }
}
