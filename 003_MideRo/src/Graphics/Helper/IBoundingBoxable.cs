/*
 * Exposes an object's bounding box and draws that box on a device through a camera.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Helper
{
    public interface IBoundingBoxable
    {
        BoundingBox BoundingBox { get; }
        void DrawBoundingBox(GraphicsDevice device, Camera camera);
    }
}
