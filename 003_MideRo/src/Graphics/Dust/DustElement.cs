/*
 * A single dust particle that drifts diagonally in X and Z while sinking in Y, and switches itself
 * off once it drops below a minimum height. The constructor and SetActive both pick a random
 * direction for each horizontal axis. Update moves the particle and rebuilds its four billboard
 * vertices, which all share the particle's position. ProcessInactivity can put an inactive
 * particle back at its base position, depending on how long ago it was last active.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.Dust
{
	public class DustElement : IParticlesElement
	{
		public Vector3 Position { get; set; }
		public bool IsActive { get; set; }
		public VertexPositionTexture[] BillboardVertices { get; set; }
		private Vector3 _basePosition;
		private bool _moveAddToX;
		private bool _moveAddToZ;
		/// <summary>
		/// Stamped at the end of each Update that leaves the element active, and read by
		/// ProcessInactivity.
		/// </summary>
		private DateTime _lastActiveTime;
		/// <summary>
		/// Update marks the element inactive as soon as its Y falls below this value.
		/// </summary>
		private readonly float _minimalLevelY;
		private readonly Random _random;
		public const int BillboardVerticesCount = 4;

		public DustElement(Vector3 position, Random random, float minimalLevelY)
		{
			Position = position;
			_basePosition = position;
			// Each axis gets a coin flip: true moves it in the positive direction, false in the
			// negative.
			_moveAddToX = random.NextDouble() > 0.5;
			_moveAddToZ = random.NextDouble() > 0.5;
			IsActive = true;
			_minimalLevelY = minimalLevelY;
			_random = random;
			// All four vertices carry the same position and differ only in texture coordinate:
			// (0,0), (1,1), (1,0) and (0,1).
			BillboardVertices = new VertexPositionTexture[4];
			BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
			BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
			BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
			BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
		}

		/// <summary>
		/// Reuses a pooled element. The new position also becomes the base that ProcessInactivity
		/// returns to, and both directions are drawn again from the shared Random.
		/// </summary>
		public void SetActive(Vector3 position)
		{
			IsActive = true;
			Position = position;
			_basePosition = position;
			_moveAddToX = _random.NextDouble() > 0.5;
			_moveAddToZ = _random.NextDouble() > 0.5;
			IsActive = true;
		}

		public void Update(float amount)
		{
			if (!IsActive)
			{
				return;
			}

			// Example: with amount 0.016 and both flags true, (1, 4, 2) becomes (1.016, 3.984,
			// 2.016).
			Position = UpdatePosition(amount);
			// This check runs after the move, so a particle that has just fallen keeps its
			// vertices at the last position they had while it was active.
			if (Position.Y < _minimalLevelY)
			{
				IsActive = false;
				return;
			}

			BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
			BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
			BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
			BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
			_lastActiveTime = DateTime.Now;
		}

		/// <summary>
		/// Moves the same distance on each axis, and Y always decreases. It also assigns Position
		/// itself before returning it.
		/// </summary>
		private Vector3 UpdatePosition(float time)
		{
			var x = Position.X;
			var z = Position.Z;
			if (_moveAddToX)
			{
				x += time;
			}
			else
			{
				x -= time;
			}

			if (_moveAddToZ)
			{
				z += time;
			}
			else
			{
				z -= time;
			}

			var newPosition = new Vector3(x, Position.Y - time, z);
			Position = newPosition;
			return Position;
		}

		/// <summary>
		/// Next(5, 15) yields 5 to 14 seconds. If that much time has passed since the last active
		/// Update, nothing changes. Otherwise the element returns to its base position with new
		/// directions and becomes active again.
		/// </summary>
		public void ProcessInactivity(Random random)
		{
			int activeChance = random.Next(5, 15);
			if (DateTime.Now >= _lastActiveTime.AddSeconds(activeChance))
			{
				return;
			}

			Position = _basePosition;
			_moveAddToX = random.NextDouble() > 0.5;
			_moveAddToZ = random.NextDouble() > 0.5;
			IsActive = true;
		}
	}
}
