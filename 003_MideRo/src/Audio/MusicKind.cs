/*
 * Tells level music apart from ambient sound, the two music kinds.
 */
namespace MideRo.Audio
{
    public enum MusicKind
    {
        LevelMusic,
        AmbientSound
    }
}
