/*
 * Runs the rocky passage's level audio on each call: a wolf howl at random wall-clock intervals,
 * plus a looping wind-and-water sound placed by sector. The timing follows the forest owl: the
 * first call schedules the first howl 10 to 19 seconds ahead, and each howl schedules the next 10
 * to 29 seconds ahead. Sectors 3 and 4 share one water source and sector 9 has another.
 */
using System;
using MideRo.Player;
using Microsoft.Xna.Framework;

namespace MideRo.Audio.AudioLevel
{
    internal class RockyPassageSounds : AudioLevel, IAudioLevel
    {
        public RockyPassageSounds(AudioManager audioManager, Player.Player player) : base(audioManager, player)
        {
        }

        private DateTime _wolfSoundTime;
        private bool _initialized;
        /// <summary>
        /// One position serves both sectors 3 and 4, so moving between them keeps the same source.
        /// </summary>
        private readonly FakeAudioEmitter _waterWindSector3_4 = new FakeAudioEmitter(new Vector3(102, -10, -5));
        private readonly FakeAudioEmitter _waterWindSector9 = new FakeAudioEmitter(new Vector3(235, -10, -10));

        public void ProcessLevelRandomSounds(GameTime gameTime)
        {
            if (!_initialized)
            {
                _wolfSoundTime = DateTime.Now.AddSeconds(_random.Next(10, 20));
                _initialized = true;
            }

            if (DateTime.Now > _wolfSoundTime)
            {
                // The howl comes from 20 units either side of the player on Z, twice the owl's
                // offset. A player at Z = 0 hears it at 20 or -20.
                float z = _random.NextDouble() > 0.5 ? _player.Position.Z + 20 : _player.Position.Z - 20;
                _audioManager.Play3DSound(SoundActionItem.MWolf, new FakeAudioEmitter(new Vector3(_player.Position.X, _player.Position.Y + 5, z)));
                _wolfSoundTime = DateTime.Now.AddSeconds(_random.Next(10, 30));
            }

            if (_player.CurrentSector != null)
            {
                if (_player.CurrentSectorId == 3 || _player.CurrentSectorId == 4 || _player.CurrentSectorId == 9)
                {
                    FakeAudioEmitter emitter = null;

                    // Only ids 3, 4 and 9 pass the outer test, so emitter is always set before
                    // PlayContinuously.
                    if (_player.CurrentSectorId == 3 || _player.CurrentSectorId == 4)
                    {
                        emitter = _waterWindSector3_4;
                    }
                    else if (_player.CurrentSectorId == 9)
                    {
                        emitter = _waterWindSector9;
                    }

                    PlayContinuously(SoundActionItem.MWindAndWater, emitter);
                }
            }
        }
    }
}
