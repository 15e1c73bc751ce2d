/*
 * Names the miscellaneous models, from the checkpoint and shield to the fake shadow.
 */
namespace MideRo.Graphics
{
    public enum OtherModels
    {
        CheckPoint,

        Scrap,
        Shield,

        crow,
        bird,

        fire,

        fakeShadow,
        fakeLightShaft
    }
}
