/*
 * Chooses fixed mill and lake sound positions for the pursuit level from the player's current
 * sector and passes each chosen one to PlayContinuously. Unlike the forest and rocky levels, it
 * has no timed random sound, and gameTime is not read. Sectors 0 and 1 play only the mill, sector
 * 3 plays only a lake under the bridge, and sector 4 plays both. Any other sector, or a null
 * CurrentSector, plays nothing.
 */
using MideRo.Player;
using Microsoft.Xna.Framework;

namespace MideRo.Audio.AudioLevel
{
    internal class PursuitSounds : AudioLevel, IAudioLevel
    {
        /// <summary>
        /// Mill positions for sectors 0, 1 and 4; each sector has its own point because the player
        /// hears only the mill of the sector they are in.
        /// </summary>
        private readonly FakeAudioEmitter _millSector0 = new FakeAudioEmitter(new Vector3(15, 3.6f, -28));
        private readonly FakeAudioEmitter _millSector1 = new FakeAudioEmitter(new Vector3(56.3f, 3.5f, -26.7f));
        private readonly FakeAudioEmitter _millSector4 = new FakeAudioEmitter(new Vector3(182.7f, 5.6f, -37.6f));
        /// <summary>
        /// Lake positions: the one under the bridge serves sector 3, the other serves sector 4.
        /// </summary>
        private readonly FakeAudioEmitter _lakeUnderBridgeSector3 = new FakeAudioEmitter(new Vector3(133, -8, -22));
        private readonly FakeAudioEmitter _lakeSector4 = new FakeAudioEmitter(new Vector3(165, -10, -22));

        public PursuitSounds(AudioManager audioManager, Player.Player player) : base(audioManager, player)
        {
        }

        public void ProcessLevelRandomSounds(GameTime gameTime)
        {
            if (_player.CurrentSector != null)
            {
                if (_player.CurrentSectorId == 0 || _player.CurrentSectorId == 1 || _player.CurrentSectorId == 3 ||
                    _player.CurrentSectorId == 4)
                {
                    // Each emitter starts null, and the null checks below skip any sound the
                    // sector has no source for. For example, sector 3 leaves emitterMill null and
                    // plays only the lake.
                    FakeAudioEmitter emitterMill = null;
                    FakeAudioEmitter emitterRiverUnderBridge = null;
                    FakeAudioEmitter lakeFakeAudioEmitter = null;

                    if (_player.CurrentSectorId == 0)
                    {
                        emitterMill = _millSector0;
                    }
                    else if (_player.CurrentSectorId == 1)
                    {
                        emitterMill = _millSector1;
                    }
                    else if (_player.CurrentSectorId == 3)
                    {
                        lakeFakeAudioEmitter = _lakeUnderBridgeSector3;
                    }
                    else if (_player.CurrentSectorId == 4)
                    {
                        // Sector 4 is the only case that sets two emitters, so both the mill and
                        // the lake play in the same call.
                        emitterMill = _millSector4;
                        lakeFakeAudioEmitter = _lakeSector4;
                    }

                    if (emitterMill != null)
                    {
                        PlayContinuously(SoundActionItem.MMill, emitterMill);
                    }

                    if (emitterRiverUnderBridge != null)
                    {
                        PlayContinuously(SoundActionItem.MRiverUnderBridge, emitterRiverUnderBridge);
                    }

                    if (lakeFakeAudioEmitter != null)
                    {
                        PlayContinuously(SoundActionItem.MLake, lakeFakeAudioEmitter);
                    }
                }
            }
        }
    }
}
