/*
 * Holds a billboard's scale and whether its rotation is ignored.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics._2d.ModelBillBoards
{
    public class ModelBillboardMetadata
    {
        public float Scale { get; set; }
        public bool IgnoreRotation { get; set; }
    }
}
