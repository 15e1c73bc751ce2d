/*
 * Gives a 3D sound source's position, forward and up vectors, and velocity.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Audio
{
    public interface IAudioEmitter
    {
        Vector3 Position { get; }
        Vector3 Forward { get; }
        Vector3 Up { get; }
        Vector3 Velocity { get; }
    }
}
