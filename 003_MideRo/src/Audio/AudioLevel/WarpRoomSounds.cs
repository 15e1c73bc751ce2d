/*
 * Plays door-moving sounds in the warp room from the state of the WarpRoomController singleton.
 * Nothing plays until the diamond check has been initialized.
 */
using MideRo.Logics.WarpRoom;
using MideRo.Player;
using Microsoft.Xna.Framework;

namespace MideRo.Audio.AudioLevel
{
    internal class WarpRoomSounds : AudioLevel, IAudioLevel
    {
        public WarpRoomSounds(AudioManager audioManager, Player.Player player) : base(audioManager, player)
        {
        }

        /// <summary>
        /// Both doors share X and Y and differ only along Z.
        /// </summary>
        private readonly FakeAudioEmitter _bonusDoorPosition = new FakeAudioEmitter(new Vector3(22, 1, -13.6f));
        private readonly FakeAudioEmitter _bossDoorPosition = new FakeAudioEmitter(new Vector3(22, 1, -5));
        public void ProcessLevelRandomSounds(GameTime gameTime)
        {
            if (WarpRoomController.Instance.IsCheckForDiamondsInitialized)
            {
                // The bonus door sounds while diamond counting is initialized. The boss door
                // sounds independently, so both can play in one call.
                if (WarpRoomController.Instance.IsCountingDiamondsInitialized)
                {
                    PlayContinuously(SoundActionItem.MDoorMoving, _bonusDoorPosition);
                }

                if (!WarpRoomController.Instance.IsReadyForPlayerMovement())
                {
                    PlayContinuously(SoundActionItem.MDoorMoving, _bossDoorPosition);
                }
            }
        }
    }
}
