/*
 * Plain settable holder pairing a doodad id with an action id.
 */
namespace MideRo.Logics.CutScene
{
    public class CutSceneIdAction
    {
         public int DoodadId { get; set; }
         public int ActionId { get; set; }
    }
}
