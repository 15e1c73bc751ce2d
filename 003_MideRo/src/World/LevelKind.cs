/*
 * Four kinds of level: regular, autorun, boss and cut scene.
 */
namespace MideRo.World
{
    public enum LevelKind
    {
        Regular,
        Autorun,
        Boss,
        CutScene
    }
}
