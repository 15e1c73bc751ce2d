/*
 * Sorts a general sound into the idle, attack or crush category.
 */
namespace MideRo.Audio
{
    public enum GeneralSoundCategory
    {
        Idle,
        Attack,
        Crush
    }
}
