/*
 * Moves one item particle back and forth inside a cube around its start point. The constructor and
 * SetActive both place the particle, nudging diamond and life items 0.5 along Z, then pick a
 * random half-size for the cube and a random starting direction per axis. SetActive lets a spent
 * element be reused instead of allocating a new one. Each Update steps every axis by the elapsed
 * amount, reverses any axis that has left the cube, and rewrites the four billboard vertices.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;

namespace MideRo.Graphics.ItemParticles {
    public class ItemParticleElement : IParticlesElement {
        private bool _moveAddToX;
        private bool _moveAddToZ;
        private bool _moveAddToY;
        private Vector3 _minimalPosition;
        private Vector3 _maximalPosition;
        private readonly Random _random;
        public const int BillboardVerticesCount = 4;
        public Vector3 Position { get; set; }
        public VertexBuffer VertexBuffer { get; set; }
        public bool IsActive { get; set; }
        public ItemParticleKinds ItemParticleKind { get; set; }
        public Item Item { get; set; }
        public VertexPositionTexture[] BillboardVertices { get; set; }

        /// <summary>
        /// The direction flags use the random parameter directly, before _random is assigned from
        /// the same object.
        /// </summary>
        public ItemParticleElement(Vector3 position, Random random, ItemParticleKinds kind, Item item) {
            Item = item;
            Position = position;
            if (item.ItemKind == ItemKind.diamond || item.ItemKind == ItemKind.life) {
                Position = new Vector3(position.X, position.Y, position.Z + 0.5f);
            }

            _moveAddToX = random.NextDouble() > 0.5;
            _moveAddToZ = random.NextDouble() > 0.5;
            _moveAddToY = random.NextDouble() > 0.5;
            IsActive = true;
            _random = random;
            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);

            // 0.5 + (r - 0.5) is just r, in [0, 1), raised to at least 0.2: r = 0.1 gives 0.2 and
            // r = 0.7 gives 0.7.
            var movementBound = 0.5f + ((float)_random.NextDouble() - 0.5f);
            if (movementBound < 0.2f) {
                movementBound = 0.2f;
            }
            // The cube is centred on Position after the Z shift, so diamond and life particles
            // oscillate around a point 0.5 further along Z than the item itself.
            _minimalPosition = new Vector3(Position.X - movementBound, Position.Y - movementBound, Position.Z - movementBound);
            _maximalPosition = new Vector3(Position.X + movementBound, Position.Y + movementBound, Position.Z + movementBound);
            ItemParticleKind = kind;
        }

        /// <summary>
        /// Unlike the constructor, this keeps the existing BillboardVertices until the next Update
        /// rewrites them from the new position.
        /// </summary>
        public void SetActive(Vector3 position, Item item, ItemParticleKinds kind) {
            IsActive = true;
            Position = position;
            if (item.ItemKind == ItemKind.diamond || item.ItemKind == ItemKind.life) {
                Position = new Vector3(position.X, position.Y, position.Z + 0.5f);
            }

            var movementBound = 0.5f + ((float)_random.NextDouble() - 0.5f);
            if (movementBound < 0.2f) {
                movementBound = 0.2f;
            }
            _minimalPosition = new Vector3(Position.X - movementBound, Position.Y - movementBound, Position.Z - movementBound);
            _maximalPosition = new Vector3(Position.X + movementBound, Position.Y + movementBound, Position.Z + movementBound);
            _moveAddToX = _random.NextDouble() > 0.5;
            _moveAddToZ = _random.NextDouble() > 0.5;
            _moveAddToY = _random.NextDouble() > 0.5;
            Item = item;
            ItemParticleKind = kind;
        }

        public void Update(float amount) {
            if (IsActive) {
                // UpdatePosition already stores the new position. Direction is checked only after
                // the move, so a particle can end up to one step outside the cube before it turns
                // back.
                Position = UpdatePosition(amount);
                ValidatePosition();
                BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
                BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
                BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
                BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
            }
        }

        /// <summary>
        /// Direction flips only once a coordinate is strictly beyond a bound; inside the cube the
        /// flags are left alone. For example, with a maximum X of 2.0, an X of 2.05 sets X to
        /// decrease.
        /// </summary>
        private void ValidatePosition() {
            if (Position.X > _maximalPosition.X) {
                _moveAddToX = false;
            } else if (Position.X < _minimalPosition.X) {
                _moveAddToX = true;
            }

            if (Position.Y > _maximalPosition.Y) {
                _moveAddToY = false;
            } else if (Position.Y < _minimalPosition.Y) {
                _moveAddToY = true;
            }

            if (Position.Z > _maximalPosition.Z) {
                _moveAddToZ = false;
            } else if (Position.Z < _minimalPosition.Z) {
                _moveAddToZ = true;
            }
        }

        /// <summary>
        /// Each axis moves by the same amount, so the motion is always along a diagonal.
        /// </summary>
        private Vector3 UpdatePosition(float time) {
            var X = Position.X;
            var Z = Position.Z;
            var Y = Position.Y;
            if (_moveAddToX) {
                X += time;
            } else {
                X -= time;
            }

            if (_moveAddToZ) {
                Z += time;
            } else {
                Z -= time;
            }

            if (_moveAddToY) {
                Y += time;
            } else {
                Y -= time;
            }

            Position = new Vector3(X, Y, Z);
            return Position;
        }

        /// <summary>
        /// Compares only X, and only for a particle ahead of the player. With DistanceParticles at
        /// 10 and the player at X 12, a particle at X 25 is too far, but one at X 0 is not.
        /// </summary>
        public bool IsTooFar(Player.Player player) {
            if (Position.X - player.Position.X > Settings.DistanceParticles) {
                return true;
            }

            return false;
        }
    }
}
