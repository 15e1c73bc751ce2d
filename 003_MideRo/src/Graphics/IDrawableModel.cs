/*
 * Draws a model from a camera, a level, ambient power, a Technique and an optional plane.
 */
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics
{
    public interface IDrawableModel
    {
        void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane);
    }
}
