/*
 * Moves one particle from just above the boss outward and down to a fixed XZ offset around the
 * boss at height zero. It deactivates itself when it comes within 0.5 of that point. Nothing moves
 * until Respawn sets the start, target and per-axis directions. Each Update then steps every axis
 * by the elapsed time and writes the position to all four billboard corners, which differ only in
 * texture coordinate.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics._2d.BossTeleport
{
    public class BossTeleportElement : MideRo.Graphics.Abstract.IParticlesElement
    {
        private Vector3 _position;
        private bool _moveAddToX, _moveAddToZ, _moveAddToY;
        private Vector3 _maximalPosition;
        /// <summary>
        /// Offset from the boss position in X and Z; its Y is not used.
        /// </summary>
        private readonly Vector3 _targetFromZero;
        private float _speed;
        private int _bossId;
        private MideRo.World.Level _level;
        private Random _random;
        private const int BillboardVerticesCount = 4;

        public bool IsActive { get; set; }

        public VertexPositionTexture[] BillboardVertices { get; set; }

        public BossTeleportElement(int bossId, MideRo.World.Level level, Vector3 target, Random random)
        {
            _bossId = bossId;
            _level = level;
            _targetFromZero = target;
            _random = random;
            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
        }

        private Vector3 UpdatePosition(float time)
        {
            // Checked before stepping, so the element still takes this call's step and writes its
            // vertices, then stays inactive until the next Respawn.
            if(Vector3.Distance(_position, _maximalPosition) < 0.5f)
            {
                IsActive = false;
            }

            float newXPos = _position.X;
            float newZPos = _position.Z;
            float newYPos = _position.Y;

            // An axis stops once the position passes its target on that axis; steps are not
            // clamped, so the last one can overshoot.
            if (_moveAddToX && _position.X < _maximalPosition.X)
            {
                newXPos += time;
            }
            else if (!_moveAddToX && _position.X > _maximalPosition.X)
            {
                newXPos -= time;
            }

            if (_moveAddToZ && _position.Z < _maximalPosition.Z)
            {
                newZPos += time;
            }
            else if (!_moveAddToZ && _position.Z > _maximalPosition.Z)
            {
                newZPos -= time;
            }

            if (_moveAddToY && _position.Y < _maximalPosition.Y)
            {
                newYPos += time;
            }
            else if (!_moveAddToY && _position.Y > _maximalPosition.Y)
            {
                newYPos -= time;
            }

            _position = new Vector3(newXPos, newYPos, newZPos);
            return _position;
        }

        public void Update(float amount)
        {
            if (IsActive)
            {
                _position = UpdatePosition(amount);
                BillboardVertices[0] = new VertexPositionTexture(_position, new Vector2(0f, 0f));
                BillboardVertices[1] = new VertexPositionTexture(_position, new Vector2(1f, 1f));
                BillboardVertices[2] = new VertexPositionTexture(_position, new Vector2(1f, 0f));
                BillboardVertices[3] = new VertexPositionTexture(_position, new Vector2(0f, 1f));
            }
        }

        /// <summary>
        /// Respawn does not write vertices, so until the next Update they hold the previous run's
        /// positions, or default values before the first run.
        /// </summary>
        internal void Respawn(Vector3 bossPosition)
        {
            // Example: a boss at (10,2,5) with offset (0.05,0,-0.66) gives start (10,3.25,5) and
            // target (10.05,0,4.34), so X rises while Y and Z fall.
            _maximalPosition = new Vector3(bossPosition.X + _targetFromZero.X, 0, bossPosition.Z + _targetFromZero.Z);
            _position = new Vector3(bossPosition.X, bossPosition.Y + 1.25f, bossPosition.Z);
            _moveAddToX = _position.X < _maximalPosition.X;
            _moveAddToY = _position.Y < _maximalPosition.Y;
            _moveAddToZ = _position.Z < _maximalPosition.Z;
            _speed = 1.25f + 0.75f * (float)_random.NextDouble();
            IsActive = true;
        }
    }
}
