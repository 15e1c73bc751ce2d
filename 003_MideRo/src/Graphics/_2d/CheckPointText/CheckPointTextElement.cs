/*
 * Animates a single checkpoint text billboard that bobs up and down by 0.2 units above a base
 * point. SetPosition fixes the base and the top, and each Update moves the text toward one end,
 * flips direction on reaching it, and rebuilds the four vertices.
 */
using MideRo.Graphics.Abstract;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics._2d.CheckPointText
{
    internal class CheckPointTextElement : IParticlesElement
    {
        private Vector3 _position;
        private Vector3 _backupPosition;
        private Vector3 _maximalPosition;
        private const int BillboardVerticesCount = 4;
        /// <summary>
        /// Starts false, so the first Update after SetPosition finds the text at its base, flips to
        /// upward and does not move on that call.
        /// </summary>
        private bool _moveAddToY;
        private const float MovingSpeed = 0.2f;

        public VertexPositionTexture[] BillboardVertices { get; set; }

        public CheckPointTextElement()
        {
            UpdateVertices();
        }

        public void Update(float amount)
        {
            if (_moveAddToY)
            {
                if (_position.Y < _maximalPosition.Y)
                {
                    // At 0.2 units per second, the 0.2-unit climb takes about one second; the last
                    // step may pass the top slightly before the flip.
                    _position.Y += (amount * MovingSpeed);
                }
                else
                {
                    _moveAddToY = !_moveAddToY;
                }
            }
            else
            {
                if (_position.Y > _backupPosition.Y)
                {
                    _position.Y -= (amount * MovingSpeed);
                }
                else
                {
                    _moveAddToY = !_moveAddToY;
                }
            }
            UpdateVertices();
        }

        internal void SetPosition(Vector3 position)
        {
            _position = position;
            _backupPosition = position;
            _maximalPosition = new Vector3(_backupPosition.X, _backupPosition.Y + MovingSpeed, _backupPosition.Z);

            UpdateVertices();
        }

        private void UpdateVertices()
        {
            // A new array is built on every call, so a reference to the previous array does not
            // see later positions.
            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            BillboardVertices[0] = new VertexPositionTexture(_position, Vector2.Zero);
            BillboardVertices[1] = new VertexPositionTexture(_position, Vector2.One);
            BillboardVertices[2] = new VertexPositionTexture(_position, Vector2.UnitX);
            BillboardVertices[3] = new VertexPositionTexture(_position, Vector2.UnitY);
        }
    }
}
