/*
 * Holds one billboard built from a doodad: its position, texture, combined scale and index, plus a
 * four-vertex buffer on the graphics device. The constructor fills the vertices and uploads them
 * at once. Update only refreshes the fields and rebuilds the array on the CPU, so UpdateBuffer
 * must follow to send it to the device. Dispose releases the vertex buffer and drops the array.
 */
using System;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.ModelBillBoards
{
    public class ModelBillBoardElement : IDisposable
    {
        private readonly VertexDeclaration _vertexDeclaration = VertexPositionTexture.VertexDeclaration;
        private VertexPositionTexture[] _billboardVertices;
        /// <summary>
        /// Four vertices, one per corner of the quad; the vertex buffer is sized from this.
        /// </summary>
        public const int BillboardVerticesCount = 4;

        public Vector3 Position { get; private set; }
        public VertexBuffer VertexBuffer { get; private set; }
        public Texture2D Texture { get; private set; }
        public float Scale { get; private set; }
        public int Id { get; private set; }
      

        public ModelBillBoardElement(GraphicsDevice device, Doodad doodad)
        {
            Position = doodad.Position;
            Texture = doodad.BillBoard;
            // Combined scale is the product of both doodad factors, e.g. Scale 2 and
            // BillBoardScale 0.5 give 1.
            Scale = doodad.Scale * doodad.BillBoardScale;
            Id = doodad.Index;
            // All four vertices sit at the same point and differ only by texture coordinate:
            // (0,0), (1,1), (1,0), (0,1).
            _billboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
            // WriteOnly fits a buffer that this class only fills through SetData and never reads
            // back.
            VertexBuffer = new VertexBuffer(device, _vertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
            VertexBuffer.SetData(_billboardVertices);
        }

        internal void Update(Doodad doodad)
        {
            Position = doodad.Position;
            Texture = doodad.BillBoard;
            Scale = doodad.Scale * doodad.BillBoardScale;
            Id = doodad.Index;
            // A fresh array is built on each call, but the device copy stays stale until
            // UpdateBuffer uploads it.
            _billboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
        }

        internal void UpdateBuffer()
        {
            // Skipped once Dispose has set the array to null.
            if (_billboardVertices != null)
                VertexBuffer.SetData(_billboardVertices);
        }

        public void Dispose()
        {
            Texture = null;
            VertexBuffer.Dispose();
            _billboardVertices = null;
        }
    }
}
