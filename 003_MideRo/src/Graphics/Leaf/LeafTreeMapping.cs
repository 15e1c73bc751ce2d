/*
 * Immutable record, set only by its constructor, holding a tree model's name, base leaf height and
 * leaf kind.
 */
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Leaf
{
    public class LeafTreeMapping
    {
        public string TreeName { get; private set; }
        /// <summary>
        /// LeafSystem multiplies this by the doodad's Scale.
        /// </summary>
        public float LeavesAtNormalScaleY { get; private set; }
        public LeafKinds Kind { get; private set; }

        public LeafTreeMapping(string name, float positionY, LeafKinds kind)
        {
            TreeName = name;
            LeavesAtNormalScaleY = positionY;
            Kind = kind;
        }
    }
}
