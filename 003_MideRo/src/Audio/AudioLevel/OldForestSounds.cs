/*
 * Drives the old forest's level audio on each call: a timed owl call plus looping sounds whose
 * fixed positions depend on the player's current sector. The owl timer uses DateTime.Now rather
 * than the gameTime argument, which is not read. The first call schedules the first owl; later
 * calls play it once the time passes and schedule the next. Lake sounds cover sectors 0, 4, 6, 7
 * and 10, and two moving-column sources are added in sectors 6 and 7.
 */
using System;
using MideRo.Player;
using Microsoft.Xna.Framework;

namespace MideRo.Audio.AudioLevel
{
    internal class OldForestSounds : AudioLevel, IAudioLevel
    {
        public OldForestSounds(AudioManager audioManager, Player.Player player) : base(audioManager, player)
        {
        }

        /// <summary>
        /// Wall-clock moment after which the next owl plays; it has no meaning until _initialized
        /// is true.
        /// </summary>
        private DateTime _owlSoundTime;
        private bool _initialized;
        public void ProcessLevelRandomSounds(GameTime gameTime)
        {
            // The constructor body is empty, so the first delay is scheduled here and counts from
            // the first processing call, not from construction. Random.Next excludes its upper
            // bound, so the wait is 10 to 19 whole seconds.
            if (!_initialized)
            {
                _owlSoundTime = DateTime.Now.AddSeconds(_random.Next(10, 20));
                _initialized = true;
            }

            if (DateTime.Now > _owlSoundTime)
            {
                // A coin flip places the owl 10 units in front of or behind the player on Z. For
                // example, a player at Z = -30 hears it at -20 or -40, always 5 units above them.
                float z = _random.NextDouble() > 0.5 ? _player.Position.Z + 10 : _player.Position.Z - 10;
                _audioManager.Play3DSound(SoundActionItem.MOwl, new FakeAudioEmitter(new Vector3(_player.Position.X, _player.Position.Y + 5, z)));
                // The next delay is 10 to 29 seconds from now. A long stall between calls
                // therefore yields one owl, not a burst.
                _owlSoundTime = DateTime.Now.AddSeconds(_random.Next(10, 30));
            }

            if (_player.CurrentSector != null)
            {
                // The five ids here match the branches below, so lakeFakeAudioEmitter is never
                // null when PlayContinuously receives it.
                if(_player.CurrentSectorId == 0 || 
                    _player.CurrentSectorId == 4 ||
                    _player.CurrentSectorId == 6 ||
                    _player.CurrentSectorId == 7 ||
                    _player.CurrentSectorId == 10)
                {
                    FakeAudioEmitter lakeFakeAudioEmitter = null;
                    if(_player.CurrentSectorId == 0)
                    {
                        lakeFakeAudioEmitter = _lakeSector0;
                    }
                    else if(_player.CurrentSectorId == 4)
                    {
                        lakeFakeAudioEmitter = _lakeSector4;
                    }
                    else if (_player.CurrentSectorId == 6)
                    {
                        lakeFakeAudioEmitter = _lakeSector6;
                    }
                    else if (_player.CurrentSectorId == 7)
                    {
                        lakeFakeAudioEmitter = _lakeSector7;
                    }
                    else if (_player.CurrentSectorId == 10)
                    {
                        lakeFakeAudioEmitter = _lakeSector10;
                    }

                    PlayContinuously(SoundActionItem.MLake, lakeFakeAudioEmitter);
                }

                // Sectors 6 and 7 play both column sources on top of their lake sound.
                if(_player.CurrentSectorId == 6 || _player.CurrentSectorId == 7)
                {
                    PlayContinuously(SoundActionItem.MColumnMoving, _columnSector6_7a);
                    PlayContinuously(SoundActionItem.MColumnMoving, _columnSector6_7b);
                }
            }
        }

        /// <summary>
        /// Fixed world positions for the lake source, one per sector that plays it.
        /// </summary>
        private readonly FakeAudioEmitter _lakeSector0 = new FakeAudioEmitter(new Vector3(20, -15, -50));
        private readonly FakeAudioEmitter _lakeSector4 = new FakeAudioEmitter(new Vector3(60, -15, 0));
        private readonly FakeAudioEmitter _lakeSector6 = new FakeAudioEmitter(new Vector3(105, -10, -27));
        private readonly FakeAudioEmitter _lakeSector7 = new FakeAudioEmitter(new Vector3(145, -15, -26));
        private readonly FakeAudioEmitter _lakeSector10 = new FakeAudioEmitter(new Vector3(277, -12, -38));
        /// <summary>
        /// Two column sources 3 units apart on X and 2 apart on Z, shared by sectors 6 and 7.
        /// </summary>
        private readonly FakeAudioEmitter _columnSector6_7a = new FakeAudioEmitter(new Vector3(141.3f, 0f, -26f));
        private readonly FakeAudioEmitter _columnSector6_7b = new FakeAudioEmitter(new Vector3(144.3f, 0f, -28f));

    }
}
