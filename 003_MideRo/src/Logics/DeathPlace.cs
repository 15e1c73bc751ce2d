/*
 * Defines a box region in the level from two corners, which the editor can save, load and draw as
 * a solid red cube. The BoundingBox and the drawing resources are built on first use and then
 * cached. Loading new corners through EditorSetValuesFromArray clears both caches, so the next
 * query or draw rebuilds them from the new values. GetMaximumX gives the box's largest X,
 * whichever corner holds it.
 */
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics;
using MideRo.Graphics.Helper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Logics
{
    /// <inheritdoc />
    /// <summary>
    /// If player lands on 'DeathPlace' it will get killed automatically.
    /// </summary>
    public class DeathPlace : IBoundingBoxable, IEditorGrid
    {
        /// <summary>
        /// Null means the cube vertices and buffer are rebuilt on the next DrawBoundingBox call.
        /// </summary>
        private BasicEffect _effect;
        private VertexBuffer _buffer;
        private VertexPositionColor[] _nonIndexedCube;
        public Vector3 Minimum { get; set; }
        public Vector3 Maximum { get; set; }
        public int EditorId { get; private set; }

        /// <summary>
        /// Cached box. Setting Minimum or Maximum through their own setters does not clear it; only
        /// EditorSetValuesFromArray does.
        /// </summary>
        private BoundingBox? _boundingBox;
        public BoundingBox BoundingBox
        {
            get
            {
                if (_boundingBox == null)
                {
                    // The corners are used as given, without sorting them per axis.
                    _boundingBox = new BoundingBox(Minimum, Maximum);
                }
                return _boundingBox.Value;
            }
        }

        public DeathPlace(Vector3 min, Vector3 max, int editorId)
        {
            this.Minimum = min;
            this.Maximum = max;
            this.EditorId = editorId;
        }

        /// <summary>
        /// The layout is [min X, min Y, min Z, max X, max Y, max Z], the same order
        /// EditorSetValuesFromArray reads back.
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            var lis = new List<float>();
            lis.Add(Minimum.X);
            lis.Add(Minimum.Y);
            lis.Add(Minimum.Z);

            lis.Add(Maximum.X);
            lis.Add(Maximum.Y);
            lis.Add(Maximum.Z);

            return lis.ToArray();
        }

        public void EditorSetValuesFromArray(float[] arr)
        {
            // At least six values are needed; fewer make the list indexer throw.
            var lis = arr.ToList();

            var min = new Vector3(lis[0], lis[1], lis[2]);
            var max = new Vector3(lis[3], lis[4], lis[5]);

            this.Minimum = min;
            this.Maximum = max;

            // Clearing the effect also makes DrawBoundingBox rebuild the vertex array and buffer
            // from the new corners.
            this._effect = null; // refresh bounding box :)
            this._boundingBox = null;

        }

        public void DrawBoundingBox(GraphicsDevice device, Camera cam)
        {
            if (this._effect == null)
            {
                this._effect = new BasicEffect(device);
                _effect.VertexColorEnabled = true;
                _effect.LightingEnabled = false;

                // v0 to v3 lie on the Maximum.Z face and v4 to v7 on the Minimum.Z face.
                // Even-numbered corners are at Minimum.X and odd-numbered ones at Maximum.X, and
                // v0, v1, v4 and v5 are at Maximum.Y. The 36 entries form 12 unindexed triangles,
                // two per face.
                this._nonIndexedCube = new VertexPositionColor[36];
                var v0 = new Vector3(Minimum.X, Maximum.Y, Maximum.Z);
                var v1 = new Vector3(Maximum.X, Maximum.Y, Maximum.Z);
                var v2 = new Vector3(Minimum.X, Minimum.Y, Maximum.Z);
                var v3 = new Vector3(Maximum.X, Minimum.Y, Maximum.Z);
                var v4 = new Vector3(Minimum.X, Maximum.Y, Minimum.Z);
                var v5 = new Vector3(Maximum.X, Maximum.Y, Minimum.Z);
                var v6 = new Vector3(Minimum.X, Minimum.Y, Minimum.Z);
                var v7 = new Vector3(Maximum.X, Minimum.Y, Minimum.Z);

                var color = Color.Red;
                _nonIndexedCube[0] = new VertexPositionColor(v4, color);
                _nonIndexedCube[1] = new VertexPositionColor(v6, color);
                _nonIndexedCube[2] = new VertexPositionColor(v5, color);
                _nonIndexedCube[3] = new VertexPositionColor(v6, color);
                _nonIndexedCube[4] = new VertexPositionColor(v7, color);
                _nonIndexedCube[5] = new VertexPositionColor(v5, color);
                _nonIndexedCube[6] = new VertexPositionColor(v0, color);
                _nonIndexedCube[7] = new VertexPositionColor(v1, color);
                _nonIndexedCube[8] = new VertexPositionColor(v2, color);
                _nonIndexedCube[9] = new VertexPositionColor(v2, color);
                _nonIndexedCube[10] = new VertexPositionColor(v1, color);
                _nonIndexedCube[11] = new VertexPositionColor(v3, color);
                _nonIndexedCube[12] = new VertexPositionColor(v4, color);
                _nonIndexedCube[13] = new VertexPositionColor(v1, color);
                _nonIndexedCube[14] = new VertexPositionColor(v0, color);
                _nonIndexedCube[15] = new VertexPositionColor(v4, color);
                _nonIndexedCube[16] = new VertexPositionColor(v5, color);
                _nonIndexedCube[17] = new VertexPositionColor(v1, color);
                _nonIndexedCube[18] = new VertexPositionColor(v6, color);
                _nonIndexedCube[19] = new VertexPositionColor(v2, color);
                _nonIndexedCube[20] = new VertexPositionColor(v3, color);
                _nonIndexedCube[21] = new VertexPositionColor(v6, color);
                _nonIndexedCube[22] = new VertexPositionColor(v3, color);
                _nonIndexedCube[23] = new VertexPositionColor(v7, color);
                _nonIndexedCube[24] = new VertexPositionColor(v4, color);
                _nonIndexedCube[25] = new VertexPositionColor(v2, color);
                _nonIndexedCube[26] = new VertexPositionColor(v6, color);
                _nonIndexedCube[27] = new VertexPositionColor(v0, color);
                _nonIndexedCube[28] = new VertexPositionColor(v2, color);
                _nonIndexedCube[29] = new VertexPositionColor(v4, color);
                _nonIndexedCube[30] = new VertexPositionColor(v5, color);
                _nonIndexedCube[31] = new VertexPositionColor(v7, color);
                _nonIndexedCube[32] = new VertexPositionColor(v3, color);
                _nonIndexedCube[33] = new VertexPositionColor(v1, color);
                _nonIndexedCube[34] = new VertexPositionColor(v5, color);
                _nonIndexedCube[35] = new VertexPositionColor(v3, color);

                this._buffer = new VertexBuffer(device, VertexPositionColor.VertexDeclaration,
                    _nonIndexedCube.Length, BufferUsage.WriteOnly);
                this._buffer.SetData(this._nonIndexedCube);
            }

            device.SetVertexBuffer(this._buffer);
            // The vertices are already in world coordinates, so the world matrix stays identity.
            _effect.World = Matrix.Identity;
            _effect.View = cam.ViewMatrix;
            _effect.Projection = cam.ProjectionMatrix;
            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // 36 vertices divided by 3 gives the 12 triangles drawn in each pass.
                device.DrawPrimitives(PrimitiveType.TriangleList,
                    0, this._buffer.VertexCount / 3);
            }


        }

        /// <summary>
        /// Compares both corners, so it still returns the largest X if they are swapped. With
        /// Minimum.X 5 and Maximum.X 3 it returns 5.
        /// </summary>
        public double GetMaximumX()
        {
            return System.Math.Max(Minimum.X, Maximum.X);
        }
    }
}
