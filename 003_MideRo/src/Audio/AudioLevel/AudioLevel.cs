/*
 * Base for per-level sound scripts. It holds a shared random source, the audio manager and the
 * player, and provides a helper that starts a 3D sound at an emitter only when that sound and
 * emitter pair is not already active.
 */
namespace MideRo.Audio.AudioLevel;

using MideRo.Player;
using Microsoft.Xna.Framework;
using System;

internal abstract class AudioLevel
{
    protected Random _random;
    protected AudioManager _audioManager;
    protected Player _player;

    public AudioLevel(AudioManager audioManager, Player player)
    {
        _random = new Random();
        _audioManager = audioManager;
        _player = player;
    }

    public void PlayContinuously(SoundActionItem soundActionItem, FakeAudioEmitter position)
    {
        if (!_audioManager.IsPlayed(soundActionItem, position))
        {
            _audioManager.Play3DSound(soundActionItem, position);
        }
    }
}
