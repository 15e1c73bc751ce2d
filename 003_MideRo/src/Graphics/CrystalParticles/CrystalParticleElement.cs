/*
 * Simulates one crystal particle that drifts inside a small cube around its spawn point and
 * exposes it as four billboard vertices. The constructor or SetActive picks a random direction for
 * each axis and a random cube half-size. Each Update moves the particle, reverses any axis that
 * has left the cube, then rewrites the vertices. The owning system reuses inactive instances
 * through SetActive instead of allocating new ones, so both paths must leave the element in the
 * same state.
 */
using MideRo.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.CrystalParticles
{
    internal class CrystalParticleElement : IParticlesElement
    {
        /// <summary>
        /// Per-axis direction: true adds the elapsed time to that coordinate, false subtracts it.
        /// </summary>
        private bool _moveAddToX;
        private bool _moveAddToZ;
        private bool _moveAddToY;
        /// <summary>
        /// Corners of the cube the particle wanders in, fixed at spawn.
        /// </summary>
        private Vector3 _minimalPosition;
        private Vector3 _maximalPosition;
        private readonly Random _random;

        public Vector3 Position { get; set; }
        public bool IsActive { get; set; }
        public CrystalParticleKinds CrystalParticleKind { get; set; }
        public const int BillboardVerticesCount = 4;
        public int DoodadId { get; set; }
        public VertexPositionTexture[] BillboardVertices { get; set; }

        public CrystalParticleElement(Vector3 position, GraphicsDevice device, Random random, CrystalParticleKinds kind, int doodadId)
        {
            // The spawn point is lifted 0.5 on Z, and the cube is centred on this lifted point.
            Position = new Vector3(position.X, position.Y, position.Z + 0.5f);
            _moveAddToX = random.NextDouble() > 0.5;
            _moveAddToZ = random.NextDouble() > 0.5;
            _moveAddToY = random.NextDouble() > 0.5;
            IsActive = true;
            _random = random;
            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            // All four corners share one position and differ only in texture coordinates (0,0),
            // (1,1), (1,0) and (0,1).
            BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);

            float from = 0.5f;
            // to equals NextDouble, so it lies in [0, 1), and is clamped below at 0.2: 0.1 becomes
            // 0.2, while 0.7 gives a cube reaching 0.7 either side of the centre on each axis.
            float add = ((float)_random.NextDouble() - 0.5f);
            float to = from + add;
            if (to < 0.2)
            {
                to = 0.2f;
            }

            _minimalPosition = new Vector3(Position.X - to, Position.Y - to, Position.Z - to);
            _maximalPosition = new Vector3(Position.X + to, Position.Y + to, Position.Z + to);
            this.CrystalParticleKind = kind;
            this.DoodadId = doodadId;
        }
        public void SetActive(Vector3 position, Doodad item, CrystalParticleKinds kind, int doodadId)
        {
            this.DoodadId = doodadId;
            IsActive = true;
            // Repeats the constructor's setup for a pooled element; the vertex array keeps the old
            // position until the next Update.
            Position = new Vector3(position.X, position.Y, position.Z + 0.5f);

            float from = 0.5f;
            float add = ((float)_random.NextDouble() - 0.5f);
            float to = from + add;
            if (to < 0.2)
            {
                to = 0.2f;
            }

            _minimalPosition = new Vector3(Position.X - to, Position.Y - to, Position.Z - to);
            _maximalPosition = new Vector3(Position.X + to, Position.Y + to, Position.Z + to);

            _moveAddToX = _random.NextDouble() > 0.5;
            _moveAddToZ = _random.NextDouble() > 0.5;
            _moveAddToY = _random.NextDouble() > 0.5;
            IsActive = true;
            this.CrystalParticleKind = kind;
        }
        public void Update(float amount)
        {
            if (IsActive)
            {
                // Because the move comes before the bounds check, an axis can pass the cube by up
                // to one step before it turns back on the following call.
                this.Position = UpdatePosition(amount);
                ValidatePosition();
                BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
                BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
                BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
                BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
            }
        }

        private void ValidatePosition()
        {
            if (Position.X > _maximalPosition.X)
            {
                _moveAddToX = false;
            }
            else if (Position.X < _minimalPosition.X)
            {
                _moveAddToX = true;
            }
            if (Position.Y > _maximalPosition.Y)
            {
                _moveAddToY = false;
            }
            else if (Position.Y < _minimalPosition.Y)
            {
                _moveAddToY = true;
            }
            if (Position.Z > _maximalPosition.Z)
            {
                _moveAddToZ = false;
            }
            else if (Position.Z < _minimalPosition.Z)
            {
                _moveAddToZ = true;
            }
        }
        /// <summary>
        /// Each axis moves by the same amount, one unit per elapsed second; for example, 0.016 s
        /// shifts each axis by ±0.016.
        /// </summary>
        private Vector3 UpdatePosition(float time)
        {
            float posAmendX = Position.X;
            float posAmendZ = Position.Z;
            float posAmendY = Position.Y;

            if (_moveAddToX)
            {
                posAmendX += time;
            }
            else
            {
                posAmendX -= time;
            }
            if (_moveAddToZ)
            {
                posAmendZ += time;
            }
            else
            {
                posAmendZ -= time;
            }
            if (_moveAddToY)
            {
                posAmendY += time;
            }
            else
            {
                posAmendY -= time;
            }

            Position = new Vector3(posAmendX, posAmendY, posAmendZ);
            return Position;
        }
        /// <summary>
        /// Checks X only, in one direction: true only when the particle lies more than
        /// DistanceParticles beyond the player in positive X.
        /// </summary>
        public bool IsTooFar(Player.Player player)
        {
            if (Position.X - player.Position.X > MideRo.Settings.DistanceParticles)
            {
                return true;
            }

            return false;
        }
    }
}
