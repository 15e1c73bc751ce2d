/*
 * A particle that wanders inside a box around its spawn point. It moves equally on X, Y and Z and
 * reverses each axis separately when it leaves the box, and now and then its scale pulses. It owns
 * a four-vertex VertexBuffer: Update only refreshes the vertex array, and UpdateBuffer copies that
 * array to the GPU. SetActive reuses the element at a new place, with a new box and new
 * directions.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.DustPositioned
{
	public class DustPositionedElement : IParticlesElement
	{
		public Vector3 Position { get; set; }
		public VertexBuffer VertexBuffer { get; set; }
		public bool IsActive { get; set; }
		public DustPositionedKind DustPositionedKind { get; set; }
		/// <summary>
		/// At rest this is NormalScale. During a pulse it climbs from MinScale or falls from
		/// MaxScale, then snaps back to NormalScale.
		/// </summary>
		public float Scale { get; private set; }
		public VertexPositionTexture[] BillboardVertices { get; set; }
		/// <summary>
		/// Id supplied by the creator; nothing in this file reads it.
		/// </summary>
		public int ParentAggregationId;
		private readonly VertexDeclaration _vertexDeclaration = VertexPositionTexture.VertexDeclaration;
		private bool _moveAddToX;
		private bool _moveAddToZ;
		private bool _moveAddToY;
		private bool _moveSlowly;
		/// <summary>
		/// Non-null while a scale pulse runs. Only whether it is null is ever tested; the stored
		/// time itself is never compared.
		/// </summary>
		private DateTime? _scaleChangeFinishedTime;
		/// <summary>
		/// True when the current pulse grows from MinScale, false when it shrinks from MaxScale.
		/// </summary>
		private bool _scaleAdd;
		private const float ScaleModifier = 0.5f;
		private Vector3 _minimalPosition;
		private Vector3 _maximalPosition;
		private readonly Random _random;
		public const int BillboardVerticesCount = 4;
		private const float MinScale = 0.03f;
		private const float NormalScale = 0.05f;
		private const float MaxScale = 0.09f;

		public DustPositionedElement(Vector3 position, GraphicsDevice device, Random random, DustPositionedKind kind, int parentId)
		{
			ParentAggregationId = parentId;
			Position = position;
			_moveAddToX = random.NextDouble() > 0.5;
			_moveAddToZ = random.NextDouble() > 0.5;
			_moveAddToY = random.NextDouble() > 0.5;
			_moveSlowly = random.NextDouble() > 0.5;
			IsActive = true;
			_random = random;
			Scale = NormalScale;
			BillboardVertices = new VertexPositionTexture[4];
			BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
			BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
			BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
			BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
			// WriteOnly buffer sized for four vertices and filled straight away with the initial
			// vertices.
			VertexBuffer = new VertexBuffer(device, _vertexDeclaration, 4, BufferUsage.WriteOnly);
			VertexBuffer.SetData(BillboardVertices);
			// 0.5 + (r - 0.5) is just r, so the box half-size lies in [0, 1) and is raised to at
			// least 0.2. For example, r = 0.1 becomes 0.2, giving a box of position ±0.2.
			float modifiedScaleY = 0.5f + ((float) _random.NextDouble() - 0.5f);
			if (modifiedScaleY < 0.2f)
			{
				modifiedScaleY = 0.2f;
			}
			_minimalPosition = new Vector3(Position.X - modifiedScaleY, Position.Y - modifiedScaleY, Position.Z- modifiedScaleY);
			_maximalPosition = new Vector3(Position.X + modifiedScaleY, Position.Y + modifiedScaleY, Position.Z + modifiedScaleY);
			DustPositionedKind = kind;
		}

		/// <summary>
		/// Unlike the constructor, this keeps the current _moveSlowly, Scale and pulse state.
		/// </summary>
		public void SetActive(Vector3 position, DustPositionedKind kind)
		{
			IsActive = true;
			Position = position;
			float modifiedScaleY = 0.5f + ((float)_random.NextDouble() - 0.5f);
			if (modifiedScaleY < 0.2f)
			{
				modifiedScaleY = 0.2f;
			}

			_minimalPosition = new Vector3(Position.X - modifiedScaleY, Position.Y - modifiedScaleY, Position.Z - modifiedScaleY);
			_maximalPosition = new Vector3(Position.X + modifiedScaleY, Position.Y + modifiedScaleY, Position.Z + modifiedScaleY);
			_moveAddToX = _random.NextDouble() > 0.5;
			_moveAddToZ = _random.NextDouble() > 0.5;
			_moveAddToY = _random.NextDouble() > 0.5;
			DustPositionedKind = kind;
		}

		public void Update(float amount)
		{
			if (!IsActive)
			{
				return;
			}

			Position = UpdatePosition(amount);
			// Directions are flipped only after the move, so the element can overshoot the box by
			// up to one step before it turns back.
			ValidatePosition();
			// Roughly a 5% chance per update to start a pulse; the roll is ignored while a pulse
			// is already running.
			if (_random.NextDouble() > 0.95)
			{
				if (_scaleChangeFinishedTime == null)
				{
					// Each new pulse also toggles slow movement.
					_moveSlowly = !_moveSlowly;
					_scaleChangeFinishedTime = DateTime.Now+TimeSpan.FromMilliseconds(2500);
					if (_random.NextDouble() > 0.5)
					{
						Scale = MinScale;
						_scaleAdd = true;
					}
					else
					{
						Scale = MaxScale;
						_scaleAdd = false;
					}
				}
			}

			if (_scaleChangeFinishedTime != null)
			{
				if (_scaleAdd)
				{
					if (Scale < MaxScale)
					{
						Scale += amount*ScaleModifier;
					}
					else
					{
						// Once the far extreme is reached, the pulse ends and the scale snaps back
						// to normal.
						_scaleChangeFinishedTime = null;
						Scale = NormalScale;
					}
				}
				else
				{
					if (Scale > MinScale)
					{
						Scale -= amount*ScaleModifier;
					}
					else
					{
						_scaleChangeFinishedTime = null;
						Scale = NormalScale;
					}
				}
			}

			// Only the array changes here; the GPU buffer stays the same until UpdateBuffer is
			// called.
			BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
			BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
			BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
			BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
		}

		public void UpdateBuffer()
		{
			VertexBuffer.SetData(BillboardVertices);
		}

		/// <summary>
		/// Each axis is handled on its own, and inside the box the current direction is kept.
		/// </summary>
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

			if ( Position.Z > _maximalPosition.Z)
			{
				_moveAddToZ = false;
			}
			else if(Position.Z < _minimalPosition.Z)
			{
				_moveAddToZ = true;
			}
		}

		private Vector3 UpdatePosition(float time)
		{
			var x = Position.X;
			var z = Position.Z;
			var y = Position.Y;
			// Slow mode halves the step on all three axes.
			if (_moveSlowly)
			{
				time = time / 2;
			}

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

			if (_moveAddToY)
			{
				y += time;
			}
			else
			{
				y -= time;
			}

			var newPosition = new Vector3(x, y, z);
			Position = newPosition;
			return Position;
		}
	}
}
