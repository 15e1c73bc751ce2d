/*
 * Captures a doodad's editor id and rotation at construction, as values copied out of the Vector3
 * struct for later use.
 */
using MideRo.Graphics;
using Microsoft.Xna.Framework;

namespace MideRo.Logics.Simplified
{
	public class EnemySimplified
    {
        public int EditorId { get; private set; }
        public Vector3 Rotation { get; private set; }

        public EnemySimplified(Doodad dood)
        {
            EditorId = dood.EditorId;
            Rotation = dood.Rotation;
        }
    }
}
