/*
 * Holds one rising end-level particle as a four-vertex billboard whose corners all share one
 * position. The constructor places it at a random height in a 1.5-unit column above the given
 * point. Each Update raises it by the given amount, wraps it back to the column base once it
 * passes the top, and copies the new position into all four vertices.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.EndLevelParticles
{
    public class EndLevelParticleElement : IParticlesElement
    {
        #region Properties

        public Vector3 Position { get; set; }

        public bool IsActive { get; set; }

        public ParticlesKind ParticlesKind { get; set; }

        public int BoundTileIndex { get; private set; }

        public VertexPositionTexture[] BillboardVertices { get; set; }

        #endregion

        #region Fields

        private Vector3 _minimalPosition;
        private Vector3 _maximalPosition;
        public const int BillboardVerticesCount = 4;

        #endregion

        #region Constructors

        public EndLevelParticleElement(Vector3 position, Random random, ParticlesKind kind, int index)
        {
            BoundTileIndex = index;
            // The start height is random in [Y, Y + 1.5), so particles that share a base point are
            // spread up the column instead of moving in lockstep.
            Position = new Vector3(position.X, position.Y+((float)random.NextDouble()*1.5f), position.Z);
            {
                IsActive = true;
                BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
                // The corners differ only by texture coordinate, (0,0), (1,1), (1,0) and (0,1);
                // the quad has no size of its own here.
                BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
                BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
                BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
                BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
                _minimalPosition = new Vector3(position.X, position.Y, position.Z);
                _maximalPosition = new Vector3(position.X, position.Y + 1.5f, position.Z);
                ParticlesKind = kind;
            }
        }

        #endregion

        #region Public

        public void Update(float amount)
        {
            if (IsActive)
            {
                Position = UpdatePosition(amount);
                ValidatePosition();
                BillboardVertices[0].Position = Position;
                BillboardVertices[1].Position = Position;
                BillboardVertices[2].Position = Position;
                BillboardVertices[3].Position = Position;
            }
        }

        #endregion Public

        #region Private

        private void ValidatePosition()
        {
            // Wrapping drops the overshoot: with base 2 and top 3.5, Y 3.45 plus 0.1 gives 3.55,
            // which resets to exactly 2 rather than 2.05.
            if (Position.Y > _maximalPosition.Y)
            {
                Position = new Vector3(Position.X, _minimalPosition.Y, Position.Z);
            }
        }

        private Vector3 UpdatePosition(float time)
        {
            Position = new Vector3(Position.X, Position.Y + time, Position.Z);
            return Position;
        }
        #endregion
    }
}
