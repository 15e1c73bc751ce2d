/*
 * Moves one particle on a circle of radius 0.75 around a tracked position in the XZ plane. Its
 * angle steps by a fixed amount on each update, in the direction chosen at construction. Its
 * height is the starting Y plus the tracked Y, so the ring also follows the tracked point up and
 * down. Update recomputes the position, rebuilds the four quad vertices and uploads them in one
 * call. UpdateVertices plus UpdateBuffers split that same work into a CPU step and a device step.
 * Every recompute advances the angle, so a frame should use only one of the two paths.
 */
using System;
using MideRo.Logics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.ResurrectionParticles
{
    public class ResParticleElement
    {
        private readonly VertexDeclaration _vertexDeclaration = VertexPositionTexture.VertexDeclaration;
        private VertexPositionTexture[] _billboardVertices;
        private Vector3 _playerPosition;
        private float _angle;
        /// <summary>
        /// True steps the angle up on each update and false steps it down, so particles can circle
        /// in opposite directions.
        /// </summary>
        private readonly bool _addToAngle; 

        public Vector3 Position { get; set; }
        public VertexBuffer VertexBuffer { get; set; }
        public ParticlesKind Kind { get; private set; }
        /// <summary>
        /// Radians added or removed per update; a full circle takes about 2π / 0.029 ≈ 217 updates.
        /// </summary>
        private const float Speed = 0.029f;
        /// <summary>
        /// Only the Y of the constructor position is kept; X and Z are replaced on the first
        /// update.
        /// </summary>
        private readonly float _startingY;
        private const int BillboardVerticesCount = 4;
        public ResParticleElement(Vector3 position, GraphicsDevice device, Random random,Vector3 playerPosition,float angle, bool addToAngle, ParticlesKind kind)
        {
            Kind = kind;
            _addToAngle = addToAngle;
            _angle = angle;
            Position = position;
            _startingY = position.Y;
            _billboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
            VertexBuffer = new VertexBuffer(device, _vertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
            VertexBuffer.SetData(_billboardVertices);
            _playerPosition = playerPosition;
        }

        public void SetActive(Vector3 position)
        {
            // The next update recomputes every coordinate, so this value lasts only until then.
            Position = position;
        }

        public void Update(Vector3 playerPosition)
        {
            _playerPosition = playerPosition;
            Position = UpdatePosition();
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
            VertexBuffer.SetData(_billboardVertices);
        }

        public void UpdateVertices(Vector3 playerPosition)
        {
            _playerPosition = playerPosition;
            Position = UpdatePosition();
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            // The game time and logic arguments are not read; this only uploads the vertices last
            // built by UpdateVertices.
            if (_billboardVertices != null)
                VertexBuffer.SetData(_billboardVertices);
        }

        private Vector3 UpdatePosition()
        {
            float x = Position.X;
            float z = Position.Z;

            float _playerX = _playerPosition.X;
            float _playerZ = _playerPosition.Z;

            // Uses the angle from before this call's step; e.g. angle 0 gives the tracked X and
            // the tracked Z plus 0.75.
            x = _playerX + (float)Math.Sin(_angle) * 0.75f;
            z = _playerZ + (float)Math.Cos(_angle) * 0.75f; 

            if(_addToAngle)
                _angle += Speed;
            else
                _angle -= Speed;
            // Stored as well as returned, so callers that assign the result write the same value
            // again.
            Position = new Vector3(x, _startingY + _playerPosition.Y, z);
            return Position;
        }
    }
}
