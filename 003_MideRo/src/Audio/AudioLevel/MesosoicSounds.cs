/*
 * Drives one level's ambient sounds each frame through three independent checks. A peacock call
 * plays at random intervals near the player, alligator calls play while the player's X lies in
 * either of two ranges, and a lava sound is kept playing at a fixed emitter in certain water
 * sectors. Timers compare against wall-clock DateTime.Now, not the GameTime passed in.
 */
namespace MideRo.Audio.AudioLevel;

using MideRo.Player;
using Microsoft.Xna.Framework;
using System;

internal class MesosoicSounds : AudioLevel, IAudioLevel
{
    /// <summary>
    /// Wall-clock time after which the next peacock call may play. It is first set lazily on the
    /// first call.
    /// </summary>
    private DateTime _peaCockSoundTime;
    /// <summary>
    /// Stays null until the player first enters an alligator zone. Leaving the zone never resets
    /// it, so a later return reuses the old deadline.
    /// </summary>
    private DateTime? _alligatorSoundTime;
    private bool _initialized;

    private FakeAudioEmitter _lavaSector0 = new FakeAudioEmitter(new Vector3(30.0f, 0f, -14.0f));
    private FakeAudioEmitter _lavaSector2 = new FakeAudioEmitter(new Vector3(105.0f, 0.0f, -9.0f));
    private FakeAudioEmitter _lavaSector3 = new FakeAudioEmitter(new Vector3(150.0f, 0.0f, -7.0f));
    private FakeAudioEmitter _lavaSector5 = new FakeAudioEmitter(new Vector3(240.0f, 0.0f, -6.0f));

    public MesosoicSounds(AudioManager audioManager, Player player) : base(audioManager, player)
    {
    }

    public void ProcessLevelRandomSounds(GameTime gameTime)
    {   
        // The first call schedules the first peacock 10–19 seconds ahead, since Random.Next
        // excludes its upper bound.
        if (!_initialized)
        {
            _peaCockSoundTime = DateTime.Now.AddSeconds(_random.Next(10, 20));
            _initialized = true;
        }

        if (DateTime.Now > _peaCockSoundTime)
        {
            // The call is placed 5 units above the player and 10 units to one side along Z, picked
            // at random. The next call is then scheduled 10–29 seconds later.
            float zPosition = _random.NextDouble() > 0.5 ? _player.Position.Z + 10.0f : _player.Position.Z - 10.0f;
            _audioManager.Play3DSound(SoundActionItem.MPeacock, new FakeAudioEmitter(new Vector3(_player.Position.X, _player.Position.Y + 5.0f, zPosition)));
            _peaCockSoundTime = DateTime.Now.AddSeconds(_random.Next(10, 30));
        }

        // Two X bands, because && binds tighter than ||. For example, X = 70 or 260 qualifies,
        // while X = 83 or 69 does not.
        if (_player.Position.X > 69.0 && _player.Position.X < 83.0 ||
            _player.Position.X > 256.0 && _player.Position.X < 287.0)
        {
            if (_alligatorSoundTime == null)
            {
                // On entering a zone the first alligator call waits 0–4 seconds, and later calls
                // repeat every 5–9 seconds.
                _alligatorSoundTime = DateTime.Now.AddSeconds(_random.Next(0, 5));
            }
            else if (DateTime.Now > _alligatorSoundTime)
            {
                float zPosition = _random.NextDouble() > 0.5 ? _player.Position.Z + 5.0f : _player.Position.Z - 5.0f;
                _audioManager.Play3DSound(SoundActionItem.MAlligator, new FakeAudioEmitter(new Vector3(_player.Position.X, _player.Position.Y, zPosition)));
                _alligatorSoundTime = DateTime.Now.AddSeconds(_random.Next(5, 10));
            }
        }

        // The lava sound needs a sector flagged HasWater that is also one of sectors 0, 2, 3 or 5.
        // Exactly one branch below then sets position.
        if (_player.CurrentSector != null && _player.CurrentSector.HasWater)
        {
            if (_player.CurrentSectorId == 0 || _player.CurrentSectorId == 2 ||
                _player.CurrentSectorId == 3 || _player.CurrentSectorId == 5)
            {
                FakeAudioEmitter position = null;
                if (_player.CurrentSectorId == 0)
                {
                    position = _lavaSector0;
                }
                else if (_player.CurrentSectorId == 2)
                {
                    position = _lavaSector2;
                }
                else if (_player.CurrentSectorId == 3)
                {
                    position = _lavaSector3;
                }
                else if (_player.CurrentSectorId == 5)
                {
                    position = _lavaSector5;
                }

                PlayContinuously(SoundActionItem.MLava, position);
            }
        }
    }
}
