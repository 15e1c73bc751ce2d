/*
 * Runs each frame to keep one level's ambient sounds going. In sector 3, 5 or 10 it keeps a lake
 * sound playing at that sector's fixed emitter, and in sector 3 it also keeps two hand sounds
 * playing at two fixed points. PlayContinuously checks the sound and emitter pair, so calling this
 * every frame starts each sound once. A sound starts again only after it stops and
 * AudioManager.Update removes it.
 */
namespace MideRo.Audio.AudioLevel;

using MideRo.Player;
using Microsoft.Xna.Framework;

internal class GhostTownSounds : AudioLevel, IAudioLevel
{
    private FakeAudioEmitter _lakeSector3 = new FakeAudioEmitter(new Vector3(109.0f, -15f, -10.0f));
    private FakeAudioEmitter _lakeSector5 = new FakeAudioEmitter(new Vector3(164.0f, -15f, -8.0f));
    private FakeAudioEmitter _lakeSector10 = new FakeAudioEmitter(new Vector3(335.0f, -15f, -12.0f));

    private FakeAudioEmitter _firstHandSector3 = new FakeAudioEmitter(new Vector3(107.0f, 1f, -4.0f));
    private FakeAudioEmitter _secondHandSector3 = new FakeAudioEmitter(new Vector3(114.0f, 1f, -14.0f));

    public GhostTownSounds(AudioManager audioManager, Player player) : base(audioManager, player)
    {
    }

    public void ProcessLevelRandomSounds(GameTime gameTime)
    {
        if (_player.CurrentSector != null)
        {
            // Outside these sectors nothing new starts, and sounds already playing are not stopped
            // here; they run until they finish.
            if (_player.CurrentSectorId == 3 || _player.CurrentSectorId == 5 || _player.CurrentSectorId == 10)
            {
                FakeAudioEmitter position = null;

                if (_player.CurrentSectorId == 3)
                {
                    position = _lakeSector3;

                    // its not really melancholic feeling when you walk near hands through lake
                    PlayContinuously(SoundActionItem.MSkeletonHands, _firstHandSector3);
                    PlayContinuously(SoundActionItem.MSkeletonHands, _secondHandSector3);
                }
                else if (_player.CurrentSectorId == 5)
                {
                    position = _lakeSector5;
                }
                else if (_player.CurrentSectorId == 10)
                {
                    position = _lakeSector10;
                }

                // position is always set here, because the outer condition matches exactly the
                // three branches above.
                PlayContinuously(SoundActionItem.MLake, position);
            }
        }
    }
}
