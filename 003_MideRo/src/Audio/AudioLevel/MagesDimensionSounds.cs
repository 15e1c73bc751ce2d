/*
 * Keeps lake sounds playing at fixed world points chosen by the player's current sector, through
 * the base PlayContinuously. The checks are separate ifs rather than else-ifs, so one sector can
 * keep two emitters going at once. For example, sector 1 keeps both the shared sector 0/1 emitter
 * and its own emitter, and sector 7 keeps both the 5/6/7 emitter and its own.
 */
namespace MideRo.Audio.AudioLevel;

using MideRo.Player;
using Microsoft.Xna.Framework;

internal class MagesDimensionSounds : AudioLevel, IAudioLevel
{
    private FakeAudioEmitter _firstPawnPosition = new FakeAudioEmitter(new Vector3(42.5f, 0.0f, -16.7f));
    private FakeAudioEmitter _thirdPawnPosition = new FakeAudioEmitter(new Vector3(42.0f, 0.0f, -20.0f));

    private FakeAudioEmitter _lakeSector0_1 = new FakeAudioEmitter(new Vector3(14.0f, -10.0f, -14.0f));
    private FakeAudioEmitter _lakeSector1 = new FakeAudioEmitter(new Vector3(44.0f, 0.0f, -22.0f));
    private FakeAudioEmitter _lakeSector5_6_7 = new FakeAudioEmitter(new Vector3(129.0f, -10.0f, -16.0f));
    private FakeAudioEmitter _lakeSector7 = new FakeAudioEmitter(new Vector3(160.0f, -10.0f, -13.0f));
    private FakeAudioEmitter _lakeSector10_11 = new FakeAudioEmitter(new Vector3(241.0f, -10.0f, -11.0f));
    private FakeAudioEmitter _lakeSector12 = new FakeAudioEmitter(new Vector3(285.0f, -10.0f, -17.0f));

    public MagesDimensionSounds(AudioManager audioManager, Player player) : base(audioManager, player)
    {
    }

    public void ProcessLevelRandomSounds(GameTime gameTime)
    {
        // With no current sector nothing starts, but sounds already started keep playing until
        // they stop.
        if (_player.CurrentSector != null)
        {
            if (_player.CurrentSectorId == 0 || _player.CurrentSectorId == 1)
            {
                PlayContinuously(SoundActionItem.MLake, _lakeSector0_1);
            }
            if (_player.CurrentSectorId == 1)
            {
                PlayContinuously(SoundActionItem.MLake, _lakeSector1);
            }
            // Sectors 5, 6 and 7 share one emitter object, so walking between them does not start
            // a second copy while the first is still active.
            if (_player.CurrentSectorId == 5 || _player.CurrentSectorId == 6 || _player.CurrentSectorId == 7)
            {
                PlayContinuously(SoundActionItem.MLake, _lakeSector5_6_7);
            }
            if (_player.CurrentSectorId == 7)
            {
                PlayContinuously(SoundActionItem.MLake, _lakeSector7);
            }
            if (_player.CurrentSectorId == 10 || _player.CurrentSectorId == 11)
            {
                PlayContinuously(SoundActionItem.MLake, _lakeSector10_11);
            }
            if (_player.CurrentSectorId == 12)
            {
                PlayContinuously(SoundActionItem.MLake, _lakeSector12);
            }
        }
    }
}
