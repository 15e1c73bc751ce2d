using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.ShieldParticles
{
    /// <summary>
    /// One sprite of the ring around the shield. It circles the shield at a fixed radius and keeps
    /// its height above the shield; its four vertices share one position, spread by the billboard
    /// technique.
    /// </summary>
    public class ShieldParticleElement
    {
        private readonly VertexPositionTexture[] _billboardVertices;
        private readonly bool _addToAngle;
        private readonly float _heightAboveShield;
        private float _angle;
        private const float Radius = 0.15f;
        private const float Speed = 0.029f;
        private const int BillboardVerticesCount = 4;

        public Vector3 Position { get; private set; }
        public VertexBuffer VertexBuffer { get; private set; }
        public ParticlesKind Kind { get; private set; }

        public ShieldParticleElement(Vector3 position, GraphicsDevice device, Vector3 shieldPosition, float angle, bool addToAngle, ParticlesKind kind)
        {
            Kind = kind;
            _addToAngle = addToAngle;
            _angle = angle;
            _heightAboveShield = position.Y - shieldPosition.Y;
            _billboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            VertexBuffer = new VertexBuffer(device, VertexPositionTexture.VertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
            Position = position;
            SetVertices();
            UpdateBuffer();
        }

        /// <summary>
        /// Moves the particle and uploads it at once; UpdateVertices plus UpdateBuffer do the same
        /// in two steps.
        /// </summary>
        public void Update(Vector3 shieldPosition)
        {
            UpdateVertices(shieldPosition);
            UpdateBuffer();
        }

        public void UpdateVertices(Vector3 shieldPosition)
        {
            // The position uses the angle from before this step, then the angle advances.
            Position = new Vector3(shieldPosition.X + (float)Math.Sin(_angle) * Radius,
                shieldPosition.Y + _heightAboveShield,
                shieldPosition.Z + (float)Math.Cos(_angle) * Radius);
            _angle += _addToAngle ? Speed : -Speed;
            SetVertices();
        }

        public void UpdateBuffer()
        {
            VertexBuffer.SetData(_billboardVertices);
        }

        private void SetVertices()
        {
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
        }
    }
}
