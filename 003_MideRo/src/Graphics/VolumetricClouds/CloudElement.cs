using Microsoft.Xna.Framework;

namespace MideRo.Graphics.VolumetricClouds
{
    /// <summary>
    /// One billboard of a cloud, placed around the centre of its CloudSystem.
    /// </summary>
    public class CloudElement
    {
        /// <summary>
        /// The instance matrix of this billboard in its CloudSystem.
        /// </summary>
        public Matrix Transform { get; private set; }

        public CloudElement(Vector3 offset, float size)
        {
            Transform = Matrix.CreateScale(size) * Matrix.CreateTranslation(offset);
        }
    }
}
