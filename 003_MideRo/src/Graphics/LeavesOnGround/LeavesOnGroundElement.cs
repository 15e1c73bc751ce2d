/*
 * Models one leaf lying on the ground. It stores a position, a colour kind and an identifying
 * Guid, and builds a four-vertex billboard at that point. Update switches IsActive off once thirty
 * seconds have passed since construction. IsCloseTo lets callers test whether a point lands on
 * this leaf.
 */
using System;
using MideRo.Graphics.Abstract;
using MideRo.Graphics.Leaf;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.LeavesOnGround
{
    public class LeavesOnGroundElement : IParticlesElement
    {
        private const int TimeStayingSeconds = 30;
        private DateTime _timeToDie;
        public bool IsActive;
        public Vector3 Position;
        public LeafKinds Kind;
        public Guid Guid;

        public VertexPositionTexture[] BillboardVertices { get; set; }
        public const int BillboardVerticesCount = 4;

        public LeavesOnGroundElement( Vector3 position, LeafKinds kind, Guid guid)
        {
            // The deadline is taken from DateTime.Now, so the lifetime follows the system clock,
            // not game time.
            _timeToDie = DateTime.Now.AddSeconds(TimeStayingSeconds);
            IsActive = true;
            Position = position; 
            Kind = kind;
            Guid = guid;

            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            // All four vertices share Position and differ only in texture coordinate.
            BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero); // top left
            BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One); // bottom right
            BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX); // top right
            BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY); // bottom left
        }

         
         
        public void Update()
        {
            if (DateTime.Now > _timeToDie)
            {
                IsActive = false;
            }
        }

        /// <summary>
        /// True only for an active leaf whose X and Z each lie within 0.1 of the point, inclusive;
        /// Y is ignored. For example, leaf (1, 5, 2) and point (1.05, 0, 2.08) differ by 0.05 and
        /// 0.08, so the result is true.
        /// </summary>
        internal bool IsCloseTo(Vector3 position)
        {
            if (!IsActive)
            {
                return false;
            }
            if (Position.X > position.X && Position.X - position.X > 0.1f)
            {
                return false;
            }
            if (position.X > Position.X && position.X - Position.X > 0.1f)
            {
                return false;
            }
            if (Position.Z > position.Z && Position.Z - position.Z > 0.1f)
            {
                return false;
            }
            if (position.Z > Position.Z && position.Z - Position.Z > 0.1f)
            {
                return false;
            }
            
            return true;
        }
    }
}
