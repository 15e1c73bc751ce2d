using Microsoft.Xna.Framework;

namespace MideRo.Graphics.ModelBase
{
    /// <summary>
    /// Contains all needed properties to handle a model and it's meshes with effects.
    /// </summary>
    public class BasicModel : ModelNamed
    {
        public Vector3 Position;

        public float Scale;

        /// <summary>
        /// Per-axis angles in radians, applied X, then Y, then Z by ModelPositioned.
        /// </summary>
        public Vector3 Rotation;

        public float AmbientLightPower;

        public int ModelId;
    }
}
