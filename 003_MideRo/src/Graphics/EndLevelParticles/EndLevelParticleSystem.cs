/*
 * Places fixed particles over the level's finish tiles and draws them through one
 * EndLevelParticleInstanced per texture. PrepareItemParticles sets the level and the per-tile
 * grouping that the update methods read, so it has to run first. It lays out nine points per
 * finish tile, gives them kinds in a repeating cycle and groups them by tile index. Each
 * simulation step animates only elements whose tile is in Drawings.TilesToDraw and not too far
 * ahead of the player. Each renderer then receives the elements whose kind maps to its texture.
 * With low-quality particles enabled, simulation runs on every other call.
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

namespace MideRo.Graphics.EndLevelParticles
{
	public class EndLevelParticleSystem : IParticles2D, IDisposable
	{
		/// <summary>
		/// When false, the next call skips simulation. It starts false, so the first call never
		/// simulates, and in low-quality mode it toggles on every call.
		/// </summary>
		bool _lastUpdated;
		/// <summary>
		/// Maps a tile index to the elements placed on that tile; built by PrepareItemParticles.
		/// </summary>
		Dictionary<int, List<EndLevelParticleElement>> _boundTilesParticles;
		Level _level;
		/// <summary>
		/// One renderer per texture, keyed by the Texture2D instance.
		/// </summary>
		private readonly Dictionary<Texture2D, EndLevelParticleInstanced> _endLevelParticleInstanced;
		private readonly List<EndLevelParticleElement> _endLevelParticleElements;
		private readonly Camera _camera;
		private readonly Random _random;
		private readonly Effect _billboardEffect;
		private readonly Dictionary<ParticlesKind, Texture2D> _particleTexturesDictionary;
		private readonly Player.Player _player;

		public string GetName()
		{
			return GetType().Name;
		}

		public EndLevelParticleSystem(Camera camera, Effect effect, GraphicsDevice device, Dictionary<ParticlesKind, Texture2D> dic, Player.Player player)
		{
			_camera = camera;
			_billboardEffect = effect;
			_particleTexturesDictionary = dic;
			_random = new Random();
			_player = player;
			_endLevelParticleElements = new List<EndLevelParticleElement>();
			_endLevelParticleInstanced = new Dictionary<Texture2D, EndLevelParticleInstanced>();
			foreach (KeyValuePair<ParticlesKind, Texture2D> pair in _particleTexturesDictionary)
			{
				// Dictionary.Add throws if two kinds map to the same texture instance, so every
				// kind in the map needs a distinct texture.
				_endLevelParticleInstanced.Add(pair.Value, new EndLevelParticleInstanced(effect, device, pair.Value));
			}
		}

		public void Dispose()
		{
			foreach (KeyValuePair<Texture2D, EndLevelParticleInstanced> pair in _endLevelParticleInstanced)
			{
				pair.Value.Dispose();
			}
		}

		public void Draw(GameTime gameTime)
		{
			if (!Settings.AreEndLevelParticlesEnabled)
			{
				return;
			}

			foreach (KeyValuePair<Texture2D, EndLevelParticleInstanced> pair in _endLevelParticleInstanced)
			{
				pair.Value.Draw(gameTime, _camera, _level);
			}
		}

		public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
		{
			// This condition only returns when a current sector exists and has no end-level
			// particles; with no sector at all, the update goes ahead.
			if ((player.CurrentSector == null || !player.CurrentSector.HasEndLevelParticles) && player.CurrentSector != null)
			{
				return;
			}

			if (_lastUpdated)
			{
				// The step is twice the elapsed seconds.
				float moveSlowly = (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
				List<EndLevelParticleElement> items = new List<EndLevelParticleElement>();
				foreach (KeyValuePair<int, List<EndLevelParticleElement>> pair in _boundTilesParticles)
				{
					// Only tiles that are currently being drawn are animated.
					if (Drawings.TilesToDraw.Contains(pair.Key))
					{
						LevelTile levelTile = _level.Tiles[pair.Key];
						if (!IsTooFar(levelTile, _player))
						{
							foreach (EndLevelParticleElement item in pair.Value)
							{
								item.Update(moveSlowly);
								items.Add(item);
							}
						}
					}
				}

				foreach (KeyValuePair<Texture2D, EndLevelParticleInstanced> endLevelParticleInstanced in _endLevelParticleInstanced)
				{
					// Each renderer gets the subset whose kind maps to its texture, or an empty
					// list if none do. A kind that is missing from the texture map makes this
					// lookup throw.
					endLevelParticleInstanced.Value.UpdateFromElements(items.Where(s => _particleTexturesDictionary[s.ParticlesKind] == endLevelParticleInstanced.Key).ToList());
				}
			}

			// The toggle happens after the work, so in low-quality mode simulation alternates
			// between running and being skipped.
			if (Settings.AreLowQualityParticlesEnabled)
			{
				_lastUpdated = !_lastUpdated;
			}
			else
			{
				_lastUpdated = true;
			}
		}

		private List<EndLevelParticleElement> _endLevelParticlesInstances;
		private bool _updateBuffers;
		public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
		{
			if ((player.CurrentSector == null || !player.CurrentSector.HasEndLevelParticles) && player.CurrentSector != null)
			{
				return;
			}

			if (_lastUpdated)
			{
				float moveSlowly = (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
				List<EndLevelParticleElement> items = new List<EndLevelParticleElement>();
				foreach (KeyValuePair<int, List<EndLevelParticleElement>> pair in _boundTilesParticles)
				{
					if (Drawings.TilesToDraw.Contains(pair.Key))
					{
						LevelTile levelTile = _level.Tiles[pair.Key];
						if(!IsTooFar(levelTile, _player))
						{
							foreach (EndLevelParticleElement item in pair.Value)
							{
								item.Update(moveSlowly);
								items.Add(item);
							}
						}
						
					}
				}

				// Kept for UpdateBuffers. A newer set replaces one that has not yet been uploaded.
				_endLevelParticlesInstances = items;
				_updateBuffers = true;
			}

			if (Settings.AreLowQualityParticlesEnabled)
			{
				_lastUpdated = !_lastUpdated;
			}
			else
			{
				_lastUpdated = true;
			}
		}

		public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
		{
			// Uploads each set from UpdateVertices at most once, then clears the flag.
			if (_updateBuffers && _endLevelParticleInstanced != null)
			{
				foreach (KeyValuePair<Texture2D, EndLevelParticleInstanced> endLevelParticleInstanced in _endLevelParticleInstanced)
				{
					endLevelParticleInstanced.Value.UpdateFromElements(_endLevelParticlesInstances.Where(s => _particleTexturesDictionary[s.ParticlesKind] == endLevelParticleInstanced.Key).ToList());
				}

				_updateBuffers = false;
			}
		}

		/// <summary>
		/// Only tiles lying more than DistanceParticles ahead of the player in X count as too far;
		/// tiles behind the player never do.
		/// </summary>
		private bool IsTooFar(LevelTile tile, Player.Player player)
		{
			if (tile.X - player.Position.X > Settings.DistanceParticles)
			{
				return true;
			}
			return false;
		}

		public void PrepareItemParticles(Level level)
		{
			_level = level;
			_boundTilesParticles = new Dictionary<int, List<EndLevelParticleElement>>();
			_endLevelParticleElements.Clear();
			List<Tuple<int, Vector3>> particlesCoords = new List<Tuple<int, Vector3>>();
			foreach (LevelTile tile in level.FinishTiles)
			{
				// Tile Z is negated to get the world Z of the particles.
				int jumpPadZ = -tile.Z;
				float height = tile.AverageY;
				// A floating ground height, when present, replaces the tile's average height.
				if (tile.FloatingGroundY != null)
				{
					height = tile.FloatingGroundY.Value;
				}
				// Three columns at X offsets 0, 0.33 and 0.66, each with three points. The middle
				// column's Z offsets fall between those of the outer columns. For example, a tile
				// at X = 10, Z = 4 gets its first point at (10, height, -3.9).
				for (int i = 0; i < 3; i++)
				{
					if (i == 0 || i == 2)
					{
						particlesCoords.Add(new Tuple<int, Vector3>(tile.Index, new Vector3(tile.X + (i * 0.33f), height, jumpPadZ + 0.1f)));
						particlesCoords.Add(new Tuple<int, Vector3>(tile.Index, new Vector3(tile.X + (i * 0.33f), height, jumpPadZ + 0.42f)));
						particlesCoords.Add(new Tuple<int, Vector3>(tile.Index, new Vector3(tile.X + (i * 0.33f), height, jumpPadZ + 0.74f)));
					}
					else if (i == 1)
					{
						particlesCoords.Add(new Tuple<int, Vector3>(tile.Index, new Vector3(tile.X + (i * 0.33f), height, jumpPadZ + 0.26f)));
						particlesCoords.Add(new Tuple<int, Vector3>(tile.Index, new Vector3(tile.X + (i * 0.33f), height, jumpPadZ + 0.58f)));
						particlesCoords.Add(new Tuple<int, Vector3>(tile.Index, new Vector3(tile.X + (i * 0.33f), height, jumpPadZ + 0.9f)));
					}
				}
			}
			// Kinds are assigned in the cycle 3, 4, 5, 0, 3, 4, 5, 0 and so on, so kinds 1 and 2
			// are never produced. With nine points per tile, the cycle does not line up with tile
			// boundaries.
			int mod = 3;
			foreach (Tuple<int, Vector3> particleCoord in particlesCoords)
			{
				if (mod == 6)
				{
					mod = 0;
				}
				_endLevelParticleElements.Add(new EndLevelParticleElement(particleCoord.Item2, _random, (ParticlesKind)mod, particleCoord.Item1));
				if (mod == 0)
				{
					mod = 3;
				}
				else
				{
					mod++;
				}
			}

			// Groups the elements by their bound tile so the updates can skip whole tiles at once.
			foreach (EndLevelParticleElement itemParticlesElement in _endLevelParticleElements)
			{
				if (!_boundTilesParticles.ContainsKey(itemParticlesElement.BoundTileIndex))
				{
					_boundTilesParticles.Add(itemParticlesElement.BoundTileIndex, new List<EndLevelParticleElement>());
				}
				_boundTilesParticles[itemParticlesElement.BoundTileIndex].Add(itemParticlesElement);
			}
		}
	}
}
