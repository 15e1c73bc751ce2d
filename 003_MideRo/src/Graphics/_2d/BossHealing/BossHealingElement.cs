/*
 * Moves one glowing particle from above a healer doodad toward a point just above the boss doodad,
 * and snaps it back to its start when it arrives, so each element loops along that path. X and Z
 * step toward the target one axis at a time. Y wobbles toward random nearby heights chosen on a
 * half-second timer, and once the first wobble ends it also drifts toward the target height. After
 * each step all four billboard corners get the same position and differ only in texture
 * coordinate.
 */
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics._2d.BossHealing
{
    public class BossHealingElement : MideRo.Graphics.Abstract.IParticlesElement
    {
        public bool IsActive { get; set; }

        public int HealerId { get; private set; }

        public VertexPositionTexture[] BillboardVertices { get; set; }
        private Vector3 _position;
        private const float Speed = 1f;
        /// <summary>
        /// Direction flags are fixed at construction; an axis stops moving once the position passes
        /// its target on that axis.
        /// </summary>
        private bool _moveAddToX, _moveAddToZ, _moveAddToY;
        private Vector3 _maximalPosition, _startingPosition;
        private Random _random;
        private const int BillboardVerticesCount = 4;
        /// <summary>
        /// Deadline of the current Y wobble; when null, Update picks a new target.
        /// </summary>
        private DateTime? _yPosVarianceTime;
        private float? _yCurrentTarget;
        /// <summary>
        /// Set one second after a wobble ends, and once passed it clears the wobble deadline; this
        /// field itself is never cleared.
        /// </summary>
        private DateTime? _yTimeSinceLastVariance;

        public DateTime StartTime { get; internal set; }

        public BossHealingElement(int healerModelId, int bossId, Level level, Random random, int healerId)
        {
            this.HealerId = healerId;
            _random = random;
            // Both indices select entries of level.Doodads. Example: a healer at (3,0,0) and a
            // boss at (0,0,0) give start (3,1,0) and target (0,0.5,0), so X and Y decrease and Z,
            // already equal, never moves.
            _maximalPosition = new Vector3(level.Doodads[bossId].Position.X, level.Doodads[bossId].Position.Y + 0.5f, level.Doodads[bossId].Position.Z);
            _position = new Vector3(level.Doodads[healerModelId].Position.X, level.Doodads[healerModelId].Position.Y + 1f, level.Doodads[healerModelId].Position.Z);
            _startingPosition = _position;
            _moveAddToX = _position.X < _maximalPosition.X;
            _moveAddToY = _position.Y < _maximalPosition.Y;
            _moveAddToZ = _position.Z < _maximalPosition.Z;
            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            BillboardVertices[0] = new VertexPositionTexture(_position, new Vector2(0f, 0f));
            BillboardVertices[1] = new VertexPositionTexture(_position, new Vector2(1f, 1f));
            BillboardVertices[2] = new VertexPositionTexture(_position, new Vector2(1f, 0f));
            BillboardVertices[3] = new VertexPositionTexture(_position, new Vector2(0f, 1f));
            this.IsActive = true;
        }

        public void Update(float amount)
        {
            if (IsActive)
            {
                _position = UpdatePosition(amount * Speed);
                // The wobble target is chosen after this step, so the first Update moves no Y; the
                // target lies within one unit above or below the current height.
                if (!_yPosVarianceTime.HasValue)
                {
                    _yPosVarianceTime = DateTime.Now.AddMilliseconds(500f);
                    const float max_dec = 1f;
                    const float min_dec = -1f;
                    float newYPos = (float)(_random.NextDouble() * (max_dec - min_dec) + min_dec);
                    _yCurrentTarget = _position.Y + newYPos;
                }
                BillboardVertices[0] = new VertexPositionTexture(_position, new Vector2(0f, 0f));
                BillboardVertices[1] = new VertexPositionTexture(_position, new Vector2(1f, 1f));
                BillboardVertices[2] = new VertexPositionTexture(_position, new Vector2(1f, 0f));
                BillboardVertices[3] = new VertexPositionTexture(_position, new Vector2(0f, 1f));
            }
        }

        private Vector3 UpdatePosition(float time)
        {
            // Checked before stepping, so an element within 0.5 of the target restarts at its
            // start point and then takes this call's step from there.
            if(Vector3.Distance(_position, _maximalPosition)< 0.5f)
            {
                _position = _startingPosition;
            }

            float newXPos = _position.X;
            float newZPos = _position.Z;
            float newYPos = _position.Y;

            // Each axis moves by the full step on its own, so diagonal travel covers more than
            // time units per call.
            if(_moveAddToX && _position.X < _maximalPosition.X)
            {
                newXPos +=time;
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

            // While a wobble is live, Y moves by time toward its target on every call, even past
            // it, and turns back on the next call.
            if (_yCurrentTarget.HasValue && _yPosVarianceTime.HasValue)
            {
                if (_yCurrentTarget > _position.Y)
                {
                    newYPos += time;
                }
                else
                {
                    newYPos -= time;
                }

                // After the half-second deadline the target is cleared and a one-second pause
                // timer starts.
                if (DateTime.Now.CompareTo(_yPosVarianceTime.Value) > 0)
                {
                    _yCurrentTarget = null;
                    _yTimeSinceLastVariance = DateTime.Now.AddSeconds(1);
                }
            }

            // Once this timer exists, every call also nudges Y toward the target height, on top of
            // any wobble.
            if (_yTimeSinceLastVariance.HasValue)
            {
                if(DateTime.Now.CompareTo(_yTimeSinceLastVariance.Value) > 0)
                {
                    _yPosVarianceTime = null;
                }

                if (_moveAddToY && _position.Y < _maximalPosition.Y)
                {
                    newYPos += time;
                }
                else if (!_moveAddToY && _position.Y > _maximalPosition.Y)
                {
                    newYPos -= time;
                }
            }

            _position = new Vector3(newXPos, newYPos, newZPos);
            return _position;
        }
    }
}
