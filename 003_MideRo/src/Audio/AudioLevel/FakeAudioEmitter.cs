/*
 * A fixed point in the world for AudioManager to play a sound at, with zero velocity, zero forward
 * vector and a stored position.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Audio.AudioLevel;

internal class FakeAudioEmitter : IAudioEmitter
{
    private Vector3 _position;
    public Vector3 Forward
    {
        get { return Vector3.Zero; }
    }
    public Vector3 Position
    {
        get { return _position; }
    }
    public Vector3 Up
    {
        get { return Vector3.Up; }
    }

    public Vector3 Velocity
    {
        get { return Vector3.Zero; }
    }

    public FakeAudioEmitter(Vector3 position)
    {
        _position = position;
    }
}
