/*
 * Lets a level run its own ambient and random sounds on each update.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Audio.AudioLevel
{
    internal interface IAudioLevel
    {
        void ProcessLevelRandomSounds(GameTime gameTime);
    }
}
