/*
 * Links a playing instance to its emitter and sound id for AudioManager's tracking.
 */
using Microsoft.Xna.Framework.Audio;

namespace MideRo.Audio;

public class SoundActive
{
    public SoundEffectInstance Instance { get; set; }
    public IAudioEmitter Emitter { get; set; }
    public SoundActionItem ActionItem { get; set; }
}
