/*
 * Runs a menu level as the scene behind the menus, with its own game logic and rendering.
 * LoadContent starts a background task that fills helper repositories on the
 * PersistedBetweenLevels singleton, loads the level from the Menu folder in the meantime, builds
 * the GameLogic and then waits for that task. Update runs the logic in one of three ways: split
 * into sync and non-sync parts on Android, inline on a single core, or in a task that is waited on
 * in the same frame. Draw picks a water, shadow or floor path from the settings and then draws the
 * interface. StopLogic sets a flag that Update checks, and UnloadContent uses it before waiting
 * for pending logic and unloading.
 */
using System;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Phone;
using Microsoft.Xna.Framework;
using System.Threading.Tasks;
using MideRo.Graphics;
using MideRo.Screens.Manager;
using FennoLia.Phone;

namespace MideRo.Screens
{
	public class BackgroundScreen : RenderingGameScreen
	{
		#region Fields

		/// <summary>
		/// Set only by StopLogic and never cleared here. Once true, Update skips every logic call,
		/// but audio, the smooth camera and BasicUpdate keep running.
		/// </summary>
		bool _stopLogic;

		/// <summary>
		/// Passed as the last argument to every GameLogic update call in this screen.
		/// </summary>
		const bool IsGame = false;

		float _accelX;

		float _accelY;

		float _accelZ;

		#endregion

		#region Constructor

		public BackgroundScreen(ScreenManager screenManager)
			: base(screenManager)
		{
			// The menus stop the newest background's logic before a level loads.
			screenManager.BackgroundScreen = this;
		}

		#endregion

		#region Content methods

		/// <summary>
		/// The repository task, InitData, the level load and GameLogic creation overlap. Only after
		/// the Wait near the end are all the repositories assigned.
		/// </summary>
		public override void LoadContent()
		{
			// Pre-load
			var asyncHelpersLibrary = new Task(() =>
			{
				// Android and iOS
				PersistedBetweenLevels.Instance.TextureParamsHelpersRepository = LibraryOthers.FillTextureParamsRepository();
				PersistedBetweenLevels.Instance.DoodadLargeSizeHelpersRepository = LibraryOthers.FillDoodadLargeSizeHelpersRepository();
				PersistedBetweenLevels.Instance.EnemyBboxSizeHelpersRepository = LibraryOthers.FillEnemyBboxSizeHelpersRepository();
				PersistedBetweenLevels.Instance.DoodadSmallSizeHelpersRepository = LibraryOthers.FillDoodadSmallSizeHelpersRepository();
				PersistedBetweenLevels.Instance.DoodadAffectedByWindRepository = LibraryOthers.FillWindAffectedModelsRepository();
				PersistedBetweenLevels.Instance.ModelWrongFrustumRepository = LibraryOthers.FillWrongFrustumDoodadsRepository();
				PersistedBetweenLevels.Instance.ModelsBoundingSpheresRepository = LibraryOthers.FillModelsBoundingSpheresRepository();

				// Phone tweaks
				if (Settings.PhoneType == PhoneType.Android)
				{
					// Computed before
					PersistedBetweenLevels.Instance.ModelsBoundingBoxesEnemyRepository = LibraryOthers.FillModelsBoundingBoxesEnemyRepository();

					// Hires textures
					PersistedBetweenLevels.Instance.AndroidHiresTextures = LibraryOthers.FillHiresTextures();
				}

				PersistedBetweenLevels.Instance.ModelsWithLevelOfDetail = LibraryOthers.FillLevelOfDetailEnabledModelsRepository();

				// When billboarding, shadows, crows or Android lights are off, these properties
				// are not assigned, so the singleton keeps whatever value they already held.
				if (Settings.IsBillBoardingEnabled > 0)
					PersistedBetweenLevels.Instance.ModelsWithBillBoards = LibraryOthers.FillBillBoardEnabledModelsRepository();

				if (Settings.ShadowsQuality > 0)
					PersistedBetweenLevels.Instance.ModelsDisabledShadowsRepository = LibraryOthers.FillModelsDisabledShadowsRepository();

				PersistedBetweenLevels.Instance.ModelsDisabledReflectionsRepository = LibraryOthers.FillModelsDisabledReflectionsRepository();
				PersistedBetweenLevels.Instance.FbxWrongTexturesRepository = LibraryOthers.FillFbxWrongTexturesRepository();
				PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository = LibraryOthers.FillEnemyDistanceHelpers();
				PersistedBetweenLevels.Instance.EnemyLifebarHelpersRepository = LibraryOthers.FillEnemyLifebarPositionHelpers();

				PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository = LibraryOthers.FillCameraModelsTransparenciesRepository();

				if (Settings.AreCrowsEnabled)
					PersistedBetweenLevels.Instance.CrowMovementRepository = LibraryOthers.FillCrowMovementRepository();

				// Common and too long for iOS
				if (Settings.PhoneType == PhoneType.Android && Settings.ArePhoneLightsEnabled)
				{
					PersistedBetweenLevels.Instance.AndroidWrongLightingModels = LibraryOthers.FillAndroidWrongLightingModelsRepository();
				}
			});

			// Reset before the task starts, so every load of this screen begins with an empty
			// static index list.
			PersistedBetweenLevels.ItemsIndexes = new System.Collections.Generic.List<int>();

			asyncHelpersLibrary.Start();

			_screenManager.InitData();

			// Pre-load
			PreLevelLoadContent();

			// Inside levels
			var paths = PhoneFileSystemHelper.Instance.GetFilesPathsInFolder(Settings.PathToLevels +
			                                                                 string.Format("Menu{0}",
				                                                                 System.IO.Path.DirectorySeparatorChar));
			// WP8 is read with this
			// Read only menu recorded
			var xElement = PhoneFileSystemHelper.Instance.GetXmlFile2(paths[0], DataFolders.DataLevelMenu);

			// Advances the loading state once the menu XML, taken from the first path returned for
			// the folder, has been read.
			ScreenManager.IncrementLoadState();

			_level = new World.Level(Services, _cam, GraphicsDevice, _effect, xElement, _postProcessingShader, true, _audioManager);

			// Post-load
			PostLevelLoadContent();

			base.LoadContent();

			// Drops null slots so GameLogic only receives particle systems that were actually
			// created.
			_particleSystems.RemoveAll(p => p == null);

			// Only created here for the drawings
			_gameLogic = new Logics.GameLogic(_cam, _level, _player, _lightManager, _particlesManager, _grassSystem, _foliageSystem, _smokeFireParticleManager, _cloudManager, _screenManager, _particleSystems, _modelBillBoardSystem, _waterThreadedDrawCalls, _crowSystem, _fakeShadowSystem, _audioManager);

			EndLoadContent();

			// Blocks until every repository is filled. If the task threw, Wait rethrows that
			// failure here as an AggregateException.
			asyncHelpersLibrary.Wait();

			if (Settings.PhoneType == PhoneType.Android)
			{
				PhoneHelpersLibrary.Instance.KeepScreenAwakeOff(_screenManager.GameStateManagementGame.AndroidActivity);
			}
		}

		/// <summary>
		/// The flag is set first so Update starts no new non-sync task. Then the running one is
		/// awaited before content is released.
		/// </summary>
		public override void UnloadContent()
		{
			StopLogic();
			WaitForNonSyncLogic();
			Content.Unload();
			BasicUnload();
		}

		#endregion

		#region Update and Draw

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// Shorcut for a speedup
			float dt = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000f;

			UpdateAudio(gameTime);

			// Level moves according to player's position
			if (Settings.UseSmoothCamera)
				_gameLogic.MoveSmoothlyCamera(_cam, gameTime);

			BasicUpdate(gameTime, dt);

			// Logic
			if (!_stopLogic && !Settings.IsSlowMulticorePhone)
			{
				if (Settings.PhoneType == PhoneType.Android)
				{
					// Since Android nearly hangs up at first frame drawn
					if (!_gameLogic.AndroidFirstRunLogic)
					{
						// The full logic runs once, synchronously, on the first Android frame.
						// Later frames use the split path below.
						_gameLogic.UpdateGameLogic(gameTime, IsGame);

						_gameLogic.AndroidFirstRunLogic = true;
					}
					else
					{
						// Just one at a time
						if (gameUpdateNonSync != null && gameUpdateNonSync.IsCompleted)
							_gameLogic.PostUpdateGameLogicNotSync(IsGame);

						// Results from a finished non-sync task are applied before the sync step.
						// A new task starts only if none is running. For example, if frame N's
						// task is still busy at frame N+1, that frame neither posts results nor
						// starts another task, so at most one is in flight.
						_gameLogic.UpdateGameLogicSync(gameTime, IsGame);

						// Just one at a time
						if ((gameUpdateNonSync == null || (gameUpdateNonSync != null && gameUpdateNonSync.IsCompleted)))
						{
							// LongRunning asks the scheduler for a dedicated thread instead of a
							// pool thread.
							gameUpdateNonSync = Task.Factory.StartNew(()
								=>
							{
								_gameLogic.UpdateGameLogicNotSync(gameTime, IsGame);
							},
								TaskCreationOptions.LongRunning);
						}
					}
				}
				else
				{
					if (Settings.LogicalProcessorsNumber == 1) // Not multithreaded environment
					{
						// With one logical processor the logic runs directly on the update thread.
						ThreadedVisibilityAndLogic(gameTime);
					}
					else
					{
						// WP8
						if (_gameUpdateTask == null ||
						    (_gameUpdateTask != null && _gameUpdateTask.IsCompleted))
						{
							_gameUpdateTask = Task.Factory.StartNew(()
								=>
							{
								ThreadedVisibilityAndLogic(gameTime);
							});
						}

						// The task is waited on in the same frame, so Update still blocks until
						// the logic finishes. The task only moves the work to another thread.
						_gameUpdateTask.Wait();
					}
				}
			}

			// Passes false for coveredByOtherScreen, so the base always treats this screen as
			// uncovered, even under a menu.
			base.Update(gameTime, otherScreenHasFocus, false);
		}

		private void ThreadedVisibilityAndLogic(GameTime gameTime)
		{
			// Any exception from the logic is swallowed. IsProcessing is cleared so the failed run
			// does not leave it set for later frames.
			try
			{
				_gameLogic.UpdateGameLogic(gameTime, IsGame);
			}
			catch (Exception)
			{
				if (_gameLogic.IsProcessing)
				{
					_gameLogic.IsProcessing = false;
				}
			}
		}

		public override void Draw(GameTime gameTime)
		{
			// Timing covers the scene passes up to the Stop call below, not the interface drawing.
			_drawStopwatch.Reset();
			_drawStopwatch.Start();

			// Nothing is drawn, not even a clear, while the screen manager is loading.
			if (!_screenManager.IsLoading)
			{
				GraphicsDevice.Clear(Color.CornflowerBlue);

				// Wierd and no interference by overwriting with Opaque
				GraphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
				GraphicsDevice.DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState.Default;
				// The current rasterizer state is saved so that the passes that change it can be
				// followed by a restore.
				Microsoft.Xna.Framework.Graphics.RasterizerState rs = GraphicsDevice.RasterizerState;

				DrawWater(gameTime, rs);

				// Clear(Color) also resets depth and stencil, so the scene passes start fresh
				// after the water pass.
				GraphicsDevice.Clear(Color.CornflowerBlue);

				// Shadows take priority whatever the bump setting. For example, ShadowsQuality 0
				// with bump mapping on and BloomLevel 0 takes the second branch and draws the
				// floor to the current target.
				if (Settings.ShadowsQuality > 0)
				{
					DrawShadows(gameTime, rs);

					DrawCommons(gameTime); // Darkness action is 'builtin'

					GraphicsDevice.RasterizerState = rs;

					// Cleared so the level does not keep rendering the shadow map after this pass.
					_level.RenderShadowMap = false;
				}
				else if (Settings.BumpMappingEnabled && Settings.ShadowsQuality == 0)
				{
					// The off-screen target is used only when bloom will post-process it.
					if (Settings.BloomLevel > 0)
					{
						GraphicsDevice.SetRenderTarget(_nonBloomSceneTexture);
						GraphicsDevice.Clear(Color.CornflowerBlue);
					}

					Graphics.Drawings.DrawFloor(gameTime, _level, _cam, AmbientLightPower, _technique, _player);

					DrawCommons(gameTime);
				}
				else if (!Settings.BumpMappingEnabled && Settings.ShadowsQuality == 0)
				{
					// Color target needed here for post-processing or phones
					if (Settings.BloomLevel > 0 || Settings.PhoneType == PhoneType.Android)
					{
						GraphicsDevice.SetRenderTarget(_nonBloomSceneTexture);
						GraphicsDevice.Clear(Color.CornflowerBlue);
					}

					Graphics.Drawings.DrawFloor(gameTime, _level, _cam, AmbientLightPower, _technique, _player);

					DrawCommons(gameTime);

					GraphicsDevice.RasterizerState = rs;
				}

				// Since it needs shadow techniques data
				DrawOthers(gameTime);

				_drawStopwatch.Stop();

				if (Settings.PhoneType == PhoneType.Android)
				{
					// On Android the scene texture is copied into the UI target and the interface
					// is drawn over it. After that, _fullSceneTexture refers to the UI target.
					GraphicsDevice.SetRenderTarget(_fullSceneRenderTargetWithUi);

					SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, null, null, null, null);

					SpriteBatch.Draw(_fullSceneTexture, _fullSceneRectangle, Microsoft.Xna.Framework.Color.White);

					DrawInterface(gameTime, null);

					SpriteBatch.End();

					GraphicsDevice.SetRenderTarget(null);
					_fullSceneTexture = _fullSceneRenderTargetWithUi;
				}
				else
				{
					DrawInterface(gameTime, null);
				}
			}
		}

		#endregion

		/// <summary>
		/// Hackish but working, stop allow to start again logic
		/// </summary>
		public void StopLogic()
		{
			// Nothing in this class sets it back to false.
			_stopLogic = true;
		}
	}
}
