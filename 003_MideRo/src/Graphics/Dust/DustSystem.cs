/*
 * Keeps a pool of DustElement particles spawned near the player and hands the active ones to a
 * single DustInstanced renderer. A new wave is spawned only when no element is active and the
 * produce interval has passed, and inactive elements are reused before new ones are added. Update
 * simulates and uploads in a single call. UpdateVertices and UpdateBuffers split that work in two,
 * and _waitingForBufferUpdate makes sure each computed set is uploaded before the next simulation
 * step runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;

namespace MideRo.Graphics.Dust
{
	public class DustSystem : IDisposable, IParticles2D
	{
		/// <summary>
		/// Seconds between spawn waves: 10 by default, lowered to 3 by the constructor for Blue2.
		/// </summary>
		readonly int _dustProduceIntervalSeconds = 10;
		private readonly List<DustElement> _dustElements;
		private DustInstanced _dustParticlesInstanced;
		private readonly Camera _camera;
		private readonly Random _random;
		/// <summary>
		/// Height at which every spawned particle starts.
		/// </summary>
		const float DustY = 4f;
		private readonly Effect _billboardEffect;
		private readonly GraphicsDevice _device;
		private readonly Texture2D _dustTexture;
		private readonly float _minimalLevelY;
		private DateTime _lastTimeCreatedTime;
		private readonly Level _level;
		private const int NoTriangles = 2;
		private IEnumerable<IParticlesElement> _itemParticlesElementsToUpdate;
		/// <summary>
		/// Set by UpdateVertices and cleared by UpdateBuffers; while it is set, UpdateVertices does
		/// nothing.
		/// </summary>
		private bool _waitingForBufferUpdate;

		public string GetName()
		{
			return GetType().Name;
		}

		public DustSystem(Level level, Camera camera, Effect effect, GraphicsDevice device, Texture2D dustTexture, DustElementKinds? texName)
		{
			// When texName is null this comparison is false, so the interval stays at 10 seconds.
			if (texName == DustElementKinds.Blue2)
			{
				_dustProduceIntervalSeconds = 3;
			}
			_camera = camera;
			_billboardEffect = effect;
			_dustTexture = dustTexture;
			_device = device;
			_level = level;
			_random = new Random();
			_dustElements = new List<DustElement>();
			_minimalLevelY = level.MinimalLevelY;
			_dustParticlesInstanced = new DustInstanced(effect, device, _dustTexture);
		}

		public void Dispose()
		{
			_dustParticlesInstanced.Dispose();
		}

		private void PrepareDust(Vector3 playerPosition)
		{
			DustElement[] inactiveDust = _dustElements.Where(d => d.IsActive == false).ToArray();
			int inactiveDustCount = inactiveDust.Count();
			// Spawning happens only when no element is active, which includes the case of an empty
			// list.
			if (_dustElements.Count - inactiveDustCount == 0)
			{
				if (DateTime.Now - _lastTimeCreatedTime > TimeSpan.FromSeconds(_dustProduceIntervalSeconds))
				{
					_lastTimeCreatedTime = DateTime.Now;
					// Next(1, MaxDustAtOnce) yields 1 to MaxDustAtOnce - 1, or exactly 1 when the
					// setting is 1. A setting below 1 makes Next throw.
					int dustCount = _random.Next(1, Settings.MaxDustAtOnce);
					for (int i = 0; i < dustCount; i++)
					{
						// X falls between player X and player X + 5, and Z within ±2.5 of player
						// Z. A draw of 0.5 gives (player.X + 2.5, 4, player.Z).
						float x = playerPosition.X + (float)(_random.NextDouble() * 5);
						float z = playerPosition.Z - 2.5f + (float)(_random.NextDouble() * 5);
						// Every element is inactive at this point, so inactiveDustCount equals the
						// array length minus i and inactiveDust[i] stays in range. Once the pool
						// runs out, further particles are appended as new elements.
						if (inactiveDustCount > 0)
						{
							inactiveDust[i].SetActive(new Vector3(x, DustY, z));
							inactiveDustCount--;
						}
						else
						{
							_dustElements.Add(new DustElement(new Vector3(x, DustY, z), _random, _level.MinimalLevelY));
						}
					}
				}
			}

		}

		public void Draw(GameTime gameTime)
		{
			// Drawing is skipped entirely when MaxDustAtOnce is zero or less.
			if (Settings.MaxDustAtOnce <= 0)
			{
				return;
			}

			_dustParticlesInstanced.Draw(gameTime, _camera, _level);
		}

		public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
		{
			PrepareDust(player.Position);
			float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
			int itemsCount = 0;
			foreach (DustElement d in _dustElements)
			{
				d.Update(elapsedTime);
				// Besides falling below the level, a particle is also dropped once the player has
				// passed it in X.
				if (d.Position.Y < _minimalLevelY)
				{
					d.IsActive = false;
				}
				else if (d.Position.X < player.Position.X)
				{
					d.IsActive = false;
				}
				itemsCount++;
			}
			// Only active elements are uploaded, so the renderer receives a fresh list every
			// frame.
			var activeItems = _dustElements.Where(s => s.IsActive).ToList();
			_dustParticlesInstanced.UpdateFromElements(activeItems);
		}

		public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
		{
			// While a computed set is still waiting to be uploaded, no further movement is
			// simulated.
			if (_waitingForBufferUpdate)
			{
				return;
			}

			PrepareDust(player.Position);
			float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
			int itemsCount = 0;
			foreach (DustElement d in _dustElements)
			{
				d.Update(elapsedTime);
				if (d.Position.Y < _minimalLevelY)
				{
					d.IsActive = false;
				}
				else if (d.Position.X < player.Position.X)
				{
					d.IsActive = false;
				}
				itemsCount++;
			}
			var activeItems = _dustElements.Where(s => s.IsActive).ToList();
			_itemParticlesElementsToUpdate = activeItems;
			_waitingForBufferUpdate = true;
		}

		public void UpdateBuffers(GameTime gameTime, GameLogic _gameLogic)
		{
			// Nothing is uploaded before the first UpdateVertices or after a set has already been
			// uploaded.
			if (_itemParticlesElementsToUpdate == null || !_waitingForBufferUpdate)
			{
				return;
			}

			_dustParticlesInstanced.UpdateFromElements(_itemParticlesElementsToUpdate);
			_waitingForBufferUpdate = false;
		}
	}
}
