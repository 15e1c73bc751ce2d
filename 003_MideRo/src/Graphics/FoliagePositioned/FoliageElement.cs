/*
 * Holds one placed foliage billboard: its world position, the tile it belongs to, its texture and
 * texture name, and four vertices that share that position and differ only in their
 * texture-coordinate corners. The editor saves and restores the element as a four-float array
 * whose slots 1 to 3 hold X, Y and Z.
 */
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.FoliagePositioned
{
    public class FoliageElement : IParticlesElement, IEditorGrid
    {
        public Vector3 Position { get; set; }
        public int TileIndex { get; set; }
        /// <summary>
        /// The constructor and UpdateBillBoardVertices fill all four entries with the same position
        /// and with the UVs (0,0), (1,1), (1,0) and (0,1), in that order.
        /// </summary>
        public VertexPositionTexture[] BillboardVertices { get; set; } = new VertexPositionTexture[BillboardVerticesCount];
        private const int BillboardVerticesCount = 4;
        public Texture2D Texture { get; set; }
        public string FoliageName { get; set; }
        public bool EditorIsInLevel { get; set; }
        public int EditorId { get; set; }

        public FoliageElement(Vector3 position, string foliageName, int editorId = -1)
        {
            Position = position;
            FoliageName = foliageName;
            EditorId = editorId;

            BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
        }

        /// <summary>
        /// Slot 0 is always -1 and the other slots hold the position, so a position of (2, 0, -5)
        /// gives [-1, 2, 0, -5].
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            List<float> ret = new List<float>();
            ret.Add(-1);
            ret.Add(Position.X);
            ret.Add(Position.Y);
            ret.Add(Position.Z);

            return ret.ToArray();
        }

        /// <summary>
        /// Reads indices 1 to 3 and ignores index 0, so an array shorter than four throws. The
        /// billboard vertices keep the old position until UpdateBillBoardVertices runs.
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            List<float> argList = arr.ToList();

            Vector3 position = new Vector3(argList[1], argList[2], argList[3]);
            Position = position;
        }

        /// <summary>
        /// Rebuilds all four vertices from the current Position, using the same UV order as the
        /// constructor.
        /// </summary>
        public void UpdateBillBoardVertices()
        {
            BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
        }
    }
}
