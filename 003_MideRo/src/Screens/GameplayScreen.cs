/*
 * Runs a single level as a screen. The constructor only records the level path, kind and campaign
 * flag. LoadContent then reads the level XML, or builds an empty level when the path is empty, and
 * creates the particle systems, GameLogic, reflections and virtual gamepad that later frames use.
 * Update either finishes the level or runs one frame: cut scene, warp room, camera, collisions,
 * input, audio and game logic. Depending on the platform, logic and animation run inline or on
 * Tasks that are waited on before the frame ends. Draw picks one of three 3D paths from the shadow
 * and bump-mapping settings and then composes the gamepad and interface. UnloadContent waits for
 * background logic before it disposes content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Newtonsoft.Json;
using MideRo.Graphics;
using MideRo.Graphics._2d.BossHealing;
using MideRo.Graphics._2d.BossTeleport;
using MideRo.Graphics._2d.CheckPointText;
using MideRo.Graphics.Abstract;
using MideRo.Graphics.EndLevelParticles;
using MideRo.Graphics.EnemyLifeBar;
using MideRo.Graphics.ModelBase;
using MideRo.Graphics.PostProcessing;
using MideRo.Graphics.Reflections;
using MideRo.Graphics.ShieldParticles;
using MideRo.Graphics.SmokeFireParticles;
using MideRo.Logics;
using MideRo.Logics.Boss;
using MideRo.Logics.CutScene;
using MideRo.Logics.WarpRoom;
using MideRo.Phone;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using MideRo.World;
using Point3 = Microsoft.Xna.Framework.Point;
using System.Xml.Linq;
using FennoLia;
using FennoLia.Phone;
using MideRo.Others;
using MideRo.Others.Milkshape;
using MideRo.Graphics.DustPositioned;

namespace MideRo.Screens {
    public class GameplayScreen : RenderingGameScreen {
        /// <summary>
        /// Set by F7 and cleared by F8 in ProcessInput. While true, Draw renders the jump and float
        /// boxes using _box.
        /// </summary>
        bool _showDebugJumpFloatPlaces;
        /// <summary>
        /// Set by F9 and cleared by F10. While true, Draw adds bounding boxes for the player, the
        /// boss (on boss levels), death places and every enemy doodad.
        /// </summary>
        bool _showDebugDeathPlaces;
        /// <summary>
        /// Latch that lets ThreadedVisibilityAndLogic run the game logic once on an autorun level
        /// before the player starts it. Once used, it is never set back to true in this class.
        /// </summary>
        bool _singleAutorunUpdate = true;
        /// <summary>
        /// Colour the back buffer is cleared to after the water and reflection passes, and the
        /// clear colour of the non-bloom scene target.
        /// </summary>
        readonly Color _backgroundColor = Color.DimGray;
        /// <summary>
        /// Turned on by F1 and off by F2. While true, Update writes draw counts and logic timing to
        /// the console every frame.
        /// </summary>
        bool _showDrawingStatistics;
        /// <summary>
        /// Free-fly debug camera flag. ProcessInput turns it off with F1 and on with F2, the same
        /// keys that switch the drawing statistics.
        /// </summary>
        bool _debugCamera;
        /// <summary>
        /// Wrapper around the editor box model. It is loaded only when not running on a phone and
        /// is only used to draw debug jump/float boxes.
        /// </summary>
        Box _box;

        /// <summary>
        /// Background task for the player animation update. Update starts a new one only once the
        /// previous task reports IsCompleted, except on the slow multicore PC path.
        /// </summary>
        Task playerUpdate;
        /// <summary>
        /// Background task for the father dwarf animation. It is started only while the cut scene
        /// controller reports that character as both active and visible.
        /// </summary>
        Task fatherDwarfUpdate;
        /// <summary>
        /// Created in LoadContent only when MaxItemParticlesPerItem is above zero, so it can stay
        /// null.
        /// </summary>
        ShieldParticleSystem _shieldParticlesSystem;
        /// <summary>
        /// Created only for Regular and Autorun levels. The player keeps its own reference to it.
        /// </summary>
        EnemyLifeBarSystem _enemyLifeBarSystem;
        EndLevelParticleSystem _endLevelParticleSystem;
        /// <summary>
        /// The healing and teleport systems exist only on the boss2 level.
        /// </summary>
        BossHealingSystem _bossHealingSystem;
        BossTeleportSystem _bossTeleportSystem;
        /// <summary>
        /// Merged touch and physical gamepad state from the most recent Update. ProcessInput passes
        /// it on to the player.
        /// </summary>
        GamePadState _virtualGamePadState;
        /// <summary>
        /// Chooses the data folder the level XML is read from, and whether the Android cut-scene
        /// path prefix is added.
        /// </summary>
        LevelKind _levelKind;
        /// <summary>
        /// Null unless ReflectionsQuality is above zero and the level defines at least one
        /// reflection area. Draw and UnloadContent check for null before using it.
        /// </summary>
        Reflections _reflections;
        CheckPointTextSystem _checkPointTextSystem;
        /// <summary>
        /// Passed to the player's ProcessEndLevel when a finished level is handled in Update.
        /// </summary>
        bool _isCampaignMode;

        /// <summary>
        /// Only records state here; nothing is loaded until LoadContent. Setting CurrentScreen to
        /// Game matters because Update processes input only while the current screen is Game.
        /// </summary>
        public GameplayScreen(ScreenManager screenManager, string path, LevelKind kind = LevelKind.Regular, bool isCampaignLevel = true)
            : base(screenManager) {
            // Clears state kept between levels, such as the cheat speed and texture parameter
            // repository that ProcessInput writes to.
            PersistedBetweenLevels.Instance.Reset();
            screenManager.CurrentScreen = Screens.Game;

            _levelKind  = kind;
            _levelPath = path;

            // The smoke and fire manager exists only when its setting is on. Otherwise the field
            // passed to GameLogic in LoadContent is whatever value it already holds.
            if (Settings.IsSmokeFireParticleSystemEnabled) {          
                _smokeFireParticleManager = new SmokeFireParticleManager(screenManager.Game, Content);
            }
            _isCampaignMode = isCampaignLevel;
        }

        private const bool IsGame = true;
        /// <summary>
        /// Built in LoadContent, given the level there, polled and updated in Update and drawn in
        /// Draw.
        /// </summary>
        VirtualGamePad _virtualGamePad;

        /// <summary>
        /// The order of steps matters. The level must exist before the per-level sounds, UI and
        /// particle systems, and the particle list must be complete before GameLogic takes it.
        /// EndLoadContent runs last.
        /// </summary>
        public override void LoadContent() {
            ScreenManager.InitTextures();
            // The debug box model is loaded only off-phone, so _box stays null on phones.
            if (!Settings.IsPhone) {
                var box = Content.Load<Model>("EditorHelpers" + Path.DirectorySeparatorChar + "box");
                _box = new Box(box);
            }
            // Runs before any Level exists. The Level constructors below take _cam, _effect and
            // _postProcessingShader, none of which this class assigns.
            PreLevelLoadContent();

            //Init Virtual
            var virtualGamepadRes = new Vector2(800, 480);
            // Scale factors from the 800x480 layout the virtual gamepad is designed for to the
            // real device. For example, a 1280x720 device gives rx = 1.6 and ry = 1.5.
            var rx = Settings.xDeviceRes / virtualGamepadRes.X;
            var ry = Settings.yDeviceRes / virtualGamepadRes.Y;
            var persp = Matrix.CreateScale(new Vector3(rx, ry, 1));
            _virtualGamePad = new VirtualGamePad(GraphicsDevice.PresentationParameters, virtualGamepadRes, persp, Content);

            // An empty path builds a Level without any XML. Any other path is read through the
            // phone file system helper.
            if (_levelPath.Length == 0) {
                _level = new Level(Services, _cam, GraphicsDevice, _effect, _postProcessingShader);
            } else {
                DataFolders folder = DataFolders.DataLevel;
                if (_levelKind == LevelKind.CutScene) {
                    folder = DataFolders.DataLevelCutScenes;
                }
                // On Android, cut-scene paths are also prefixed with the Data/Levels/CutScenes
                // directories, in addition to passing the cut-scene folder.
                if (Settings.PhoneType == PhoneType.Android && _levelKind == LevelKind.CutScene) {
                    _levelPath = "Data" + Path.DirectorySeparatorChar + "Levels" + Path.DirectorySeparatorChar + "CutScenes" + 
                        Path.DirectorySeparatorChar + _levelPath;
                }
                var xmlLevel = PhoneFileSystemHelper.Instance.GetXmlFile2(_levelPath, folder);
                // Advances the screen manager's loading state between reading the XML and building
                // the level.
                ScreenManager.IncrementLoadState();
                _level = new Level(Services, _cam, GraphicsDevice, _effect, xmlLevel, _postProcessingShader, true, _audioManager);
            }
            // The numeric LevelId from the level metadata is cast to LevelEnum to pick the level's
            // sound set.
            _audioManager.InitializeSoundsPerLevel((LevelEnum)_level.Metadata.LevelId, Content);
            
            _cam.Level = _level;

            // Only the boss2 level loads the boss UI, and only autorun levels load the autorun UI.
            if (_level.Metadata.LevelId == (int)LevelEnum.boss2) {
                _interfaceInstance.LoadBossUI(Content);
            }
            if (_level.Metadata.LevelKind == LevelKind.Autorun) {
                _interfaceInstance.LoadAutorunUI(Content);
            }

            // Mutes the media player only when the level has a main theme and sound is disabled.
            // Nothing here sets IsMuted back to false.
            bool muteSound = _level.MusicMainTheme != null && !Settings.IsSoundEnabled;
            if (muteSound) {
                MediaPlayer.IsMuted = true;
            }
            // Runs after _level exists and before the particle systems below, which use _player
            // and the particle texture dictionaries.
            PostLevelLoadContent();

            // Each optional system is created only when its setting or level condition holds, then
            // prepared against the level and appended to _particleSystems.
            if (Settings.AreEndLevelParticlesEnabled) {                
                _endLevelParticleSystem = new EndLevelParticleSystem(_cam, _bbEffect, GraphicsDevice,
                    _dicParticlesTextures, _player);
                _endLevelParticleSystem.PrepareItemParticles(_level);
                _particleSystems.Add(_endLevelParticleSystem);
            }
            
            // A value of zero disables the shield particles entirely, and _shieldParticlesSystem
            // stays null.
            if (Settings.MaxItemParticlesPerItem > 0) {
                _shieldParticlesSystem = new ShieldParticleSystem(_cam, _bbEffect, GraphicsDevice, _dicParticlesTextures, _level);
                _shieldParticlesSystem.PrepareResParticles(_player.Position, _level);
                _particleSystems.Add(_shieldParticlesSystem);
            }

            if (_level.Metadata.LevelId == (int)LevelEnum.boss2) {
                _bossHealingSystem = new BossHealingSystem(_cam, _bbEffect, GraphicsDevice, Content.Load<Texture2D>("Billboards" + Path.DirectorySeparatorChar + "healing"), _level);
                _particleSystems.Add(_bossHealingSystem);

                _bossTeleportSystem = new BossTeleportSystem(_cam, _bbEffect, GraphicsDevice, Content.Load<Texture2D>("Billboards" + Path.DirectorySeparatorChar + "Dust" + Path.DirectorySeparatorChar + "red"), _level);
                _particleSystems.Add(_bossTeleportSystem);
            }

            // The dust system is prepared in two steps: Drawings builds its draw data from the
            // player and level, then the system prepares its particles.
            if (Settings.MaxPositionedParticles > 0) {
                _dustPositionedSystem = new DustPositionedSystem(_cam, _bbEffect, GraphicsDevice, _dicParticlesPosTextures, _player, _level);
                Drawings.PrepareDustPositionedToDraw(_player, _level);
                _dustPositionedSystem.PrepareItemParticles(_level);
                _particleSystems.Add(_dustPositionedSystem);
            }

            // Only Regular and Autorun levels get enemy life bars and checkpoint text. Cut-scene
            // and boss levels leave both fields null, and the player gets no reference to them.
            if (_level.Metadata.LevelKind == LevelKind.Regular || _level.Metadata.LevelKind == LevelKind.Autorun) {
                // One texture per fill level, in 20 percent steps from 20 to 100. Adding a
                // duplicate key here would throw.
                var lifeBarUnits = new Dictionary<EnemyLifeBarKind, Texture2D>();                
                lifeBarUnits.Add(EnemyLifeBarKind.Percentage20, Content.Load<Texture2D>("Interface" + Path.DirectorySeparatorChar + "EnemyLifeBar" + Path.DirectorySeparatorChar + "EnemyLifeBar20"));
                lifeBarUnits.Add(EnemyLifeBarKind.Percentage40, Content.Load<Texture2D>("Interface" + Path.DirectorySeparatorChar + "EnemyLifeBar" + Path.DirectorySeparatorChar + "EnemyLifeBar40"));
                lifeBarUnits.Add(EnemyLifeBarKind.Percentage60, Content.Load<Texture2D>("Interface" + Path.DirectorySeparatorChar + "EnemyLifeBar" + Path.DirectorySeparatorChar + "EnemyLifeBar60"));
                lifeBarUnits.Add(EnemyLifeBarKind.Percentage80, Content.Load<Texture2D>("Interface" + Path.DirectorySeparatorChar + "EnemyLifeBar" + Path.DirectorySeparatorChar + "EnemyLifeBar80"));
                lifeBarUnits.Add(EnemyLifeBarKind.Percentage100, Content.Load<Texture2D>("Interface" + Path.DirectorySeparatorChar + "EnemyLifeBar" + Path.DirectorySeparatorChar + "EnemyLifeBar100"));

                _enemyLifeBarSystem = new EnemyLifeBarSystem(_cam, _bbEffect, GraphicsDevice, lifeBarUnits, _level);
                _player.EnemyLifeBarSystem = _enemyLifeBarSystem;
                _particleSystems.Add(_enemyLifeBarSystem);

                _checkPointTextSystem = new CheckPointTextSystem(_cam, _bbEffect, GraphicsDevice, Content.Load<Texture2D>("Interface" + Path.DirectorySeparatorChar + "checkPointText"), _level);
                _particleSystems.Add(_checkPointTextSystem);
                _player.CheckPointTextSystem = _checkPointTextSystem;
            }

            // Runs after every particle system has been added to _particleSystems.
            base.LoadContent();

            // Cut scenes keep the Android screen awake for their length. Every other level kind
            // cleans up the cut-scene controller and lets the screen sleep again.
            if (_level.LevelKind == LevelKind.CutScene) {
                if (Settings.PhoneType == PhoneType.Android) {
                    PhoneHelpersLibrary.Instance.KeepScreenAwakeOn(ScreenManager.GameStateManagementGame.AndroidActivity);
                }

                // No XML element is passed to the controller; Init receives null.
                XElement element = null;

                // The father dwarf is set up before Init so the controller can use it during
                // initialisation.
                if (_level.InitFatherDwarf) {
                    CutSceneController.Instance.InitFatherDwarf(GraphicsDevice);
                }
                CutSceneController.Instance.Init(Content, _screenManager, _level, _player, _cam,
                    element, _level.Metadata.LevelId, _audioManager);
            }
            else {
                // Also runs on the way into any non-cut-scene level, so leftover cut-scene state
                // from a previous screen is cleared.
                CutSceneController.Instance.Cleanup(true);
                if (Settings.PhoneType == PhoneType.Android) {
                    PhoneHelpersLibrary.Instance.KeepScreenAwakeOff(ScreenManager.GameStateManagementGame.AndroidActivity);
                }
            }
            // Drops any null entries before the list is shared with GameLogic.
            _particleSystems.RemoveAll((p) => p == null);
            // GameLogic receives the camera, level, player and every shared system. Update drives
            // it, sometimes from background tasks.
            _gameLogic = new GameLogic(_cam, _level, _player, 
                _lightManager, _particlesManager, _grassSystem, _foliageSystem,
                _smokeFireParticleManager, _cloudManager, ScreenManager,
                _particleSystems, _modelBillBoardSystem, _waterThreadedDrawCalls, _crowSystem, _fakeShadowSystem,
                _audioManager);

            if (Settings.ReflectionsQuality > 0) {
                // Needs both a non-null area list and at least one area. Otherwise _reflections
                // stays null and GameLogic gets no Reflections object.
                if (_level.ReflectionsAreas != null && _level.ReflectionsAreas.Any()) {     
                    _reflections = new Reflections(GraphicsDevice, 
                        GraphicsDevice.PresentationParameters, Content, _level, _cam);
                    _gameLogic.Reflections = _reflections;
                }
            }
            
            // The player's shield uses the model at index 2 of ModelsOthers.
            _player.Shield = new Shield(ModelsOthers[2]);

            // The boss controller needs the player reference on boss levels.
            if (_level.LevelKind == LevelKind.Boss) {
                BossController.Instance.Player = _player;
            }

            // The list holds two references to the same Doodad built from ModelsOthers at index 5,
            // placed at the origin.
            _level.FireExplosionPhone = new List<Doodad>();
            var fireDod = new Doodad(Vector3.Zero, 2, Vector3.Zero, ModelsOthers[5].ModelName);
            fireDod.SetModelAndTextures(ModelsOthers[5]);
            _level.FireExplosionPhone.Add(fireDod);
            _level.FireExplosionPhone.Add(fireDod);

            // The warp room controller is initialised only on the warpRoom level. Update also
            // checks that Instance is not null before updating it.
            if (_level.Metadata.LevelId == (int)LevelEnum.warpRoom) {
                WarpRoomController.Instance.Init(_level, _cam, ScreenManager);            
            }

            _virtualGamePad.Level = _level;
            // The res particles are positioned at the player's spawn point and switched on as the
            // last step before EndLoadContent.
            _resParticlesSystem.PrepareResParticles(_player.Position, _level);
            _resParticlesSystem.IsActive = true;

            EndLoadContent();
        }

        /// <summary>
        /// Background logic is waited for first, so no task is still running while content is
        /// unloaded and disposed. Content is set to null after disposal, and reflections are
        /// disposed last.
        /// </summary>
        public override void UnloadContent() {
            WaitForNonSyncLogic();
            Content.Unload(); //explicit unload
            Content.Dispose();
            Content = null;
            BasicUnload();
            if (_reflections != null) {
                _reflections.Dispose();
            }
        }

        /// <summary>
        /// Win32 import that detaches the process from its console window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool FreeConsole();

        /// <summary>
        /// A frame follows one of two paths. If the player has postponed the end of the level, that
        /// is handled and nothing else runs. Otherwise the normal frame runs, and its logic and
        /// animation work is synchronous, task-based or mixed, depending on PhoneType,
        /// IsSlowMulticorePhone and the processor count.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen) {
            if (_player.PostponedEndLevel) {
                // A dead player at level end removes this screen and loads the main menu over a
                // background screen. GamePlayScreen is cleared last.
                if (_player.IsDead) {
                    ScreenManager.RemoveScreen(ScreenManager.GamePlayScreen);
                    LoadingScreen.LoadingScreen.Load(ScreenManager, true, PlayerIndex.One,
                            new BackgroundScreen(ScreenManager),
                            new MainMenuScreen(ScreenManager, true));
                    ScreenManager.GamePlayScreen = null;
                }
                else {
                    // A living player finishes the level through the player object, with the
                    // campaign flag from the constructor.
                    _player.ProcessEndLevel(_isCampaignMode);
                }
            }
            else {
                // On a slow multicore PC build, the player animation task is started again every
                // frame, while the logic task starts only when the previous one has completed. All
                // of these are awaited near the end of Update.
                if (Settings.PhoneType == PhoneType.WindowsPhone_Pc && Settings.IsSlowMulticorePhone) {
                    playerUpdate = Task.Factory.StartNew(() => {
                        UpdateAnimationPlayerWithValidation(gameTime);
                    }, TaskCreationOptions.PreferFairness);

                    if (CutSceneController.Instance.IsFatherDwarfActive &&
                        CutSceneController.Instance.IsFatherDwarfVisible) {
                        fatherDwarfUpdate = Task.Factory.StartNew(() => {
                            CutSceneController.Instance.FatherDwarf.UpdateAnimation(gameTime, _level.LevelKind, false, false);
                        }, TaskCreationOptions.PreferFairness);
                    }

                    if (_gameUpdateTask == null || (_gameUpdateTask != null && _gameUpdateTask.IsCompleted)) {
                        _gameUpdateTask = Task.Factory.StartNew(() => {
                            ThreadedVisibilityAndLogic(gameTime);
                        }, TaskCreationOptions.PreferFairness);
                    }
                }

                // Frame time in seconds. For example, 16.67 ms gives about 0.0167, which is passed
                // on as elapsed and later as ProcessInput's amount.
                float elapsed = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;

                if (_level.LevelKind == LevelKind.CutScene) {
                    CutSceneController.Instance.Update(gameTime, elapsed);
                }

                if (_level.Metadata.LevelId == (int)LevelEnum.warpRoom && WarpRoomController.Instance != null) {
                    WarpRoomController.Instance.Update(gameTime, elapsed, _player);
                }

                // The smooth camera is skipped on boss levels and while the warp room's diamond
                // check is initialised.
                if (Settings.UseSmoothCamera) {
                    if (_level.LevelKind != LevelKind.Boss && 
                        !WarpRoomController.Instance.IsCheckForDiamondsInitialized) {
                        _gameLogic.MoveSmoothlyCamera(_cam, gameTime);
                    }
                }

                // Enemy collisions are checked only when the logic has produced DoodIndexes.
                // Neither collisions nor death handling run during cut scenes.
                if (_level.LevelKind != LevelKind.CutScene) {
                    if (_gameLogic.DoodIndexes != null) {
                        _player.CheckForCollistionsWithEnemies(_level, _gameLogic.DoodIndexes);
                    }
                    if (_player.IsDead == true) {
                        _gameLogic.ManagePlayerDeath(gameTime);
                    }
                }
                TouchCollection touches = TouchPanel.GetState();
                GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);
                // Merges touch input and the physical gamepad into one GamePadState, stored for
                // ProcessInput to hand to the player.
                GamePadState state = _virtualGamePad.GetState(touches, gamePadState, _player);
                if (_virtualGamePadState != state) {
                    _virtualGamePadState = state;
                }
                _virtualGamePad.NotifyPlayerIsMoving();



                // Input is processed only while this screen is the current one. On any other
                // screen, such as pause, the player is forced into the combined standing
                // animation.
                if (ScreenManager.CurrentScreen == Screens.Game) {
                    ProcessInput(elapsed);
                    _player.UpdateRenderChange();
                }
                else {
                    if (_player.CurrentAnimation != AnimationKinds.StandCombined) {
                        _player.SetAnimation(AnimationKinds.StandCombined);
                    }
                }

                // The game-over screen stops any active sounds, and audio updates are skipped
                // while it is shown.
                if (ScreenManager.CurrentScreen == Screens.GameOverScreen) {
                    if (_audioManager.ActiveSounds.Count > 0) {
                        _audioManager.StopPlaying();
                    }
                }
                if (ScreenManager.CurrentScreen != Screens.GameOverScreen) {
                    UpdateAudio(gameTime);
                }

                BasicUpdate(gameTime, elapsed);
                           
                // On Android, the first frame runs the full game logic synchronously. Later frames
                // split it into a synchronous part on this thread and a non-synchronised part on a
                // task.
                if (Settings.PhoneType == PhoneType.Android) {
                    if (!_gameLogic.AndroidFirstRunLogic) {
                        _gameLogic.UpdateGameLogic(gameTime, true);
                        _gameLogic.AndroidFirstRunLogic = true;
                    }
                    else {
                        // Animation tasks are restarted only after the previous one finishes, so a
                        // slow animation update skips frames instead of stacking tasks.
                        if (playerUpdate == null || (playerUpdate != null && playerUpdate.IsCompleted)) {
                            playerUpdate = Task.Factory.StartNew(() => {
                                    UpdateAnimationPlayerWithValidation(gameTime);
                                }, TaskCreationOptions.PreferFairness);
                        }

                        if (CutSceneController.Instance.IsFatherDwarfActive &&
                            CutSceneController.Instance.IsFatherDwarfVisible) {
                            if (fatherDwarfUpdate == null
                                || (fatherDwarfUpdate != null && fatherDwarfUpdate.IsCompleted)) {
                                fatherDwarfUpdate = Task.Factory.StartNew(() => {
                                        CutSceneController.Instance.FatherDwarf.UpdateAnimation(gameTime, _level.LevelKind, false, false);
                                    }, TaskCreationOptions.PreferFairness);
                            }
                        }
                        // The results of a finished non-synchronised task are posted before a new
                        // task is started. For example, a task started in frame N that has
                        // completed by frame N+1 is posted and replaced in N+1. If it is still
                        // running, only the synchronous part runs.
                        if (gameUpdateNonSync != null && gameUpdateNonSync.IsCompleted) {
                            _gameLogic.PostUpdateGameLogicNotSync(true);
                        }
                        if (gameUpdateNonSync == null || (gameUpdateNonSync != null && gameUpdateNonSync.IsCompleted)) {
                            gameUpdateNonSync = Task.Factory.StartNew(() => {
                                _gameLogic.UpdateGameLogicNotSync(gameTime, true);
                            }, TaskCreationOptions.PreferFairness);
                        }
                        _gameLogic.UpdateGameLogicSync(gameTime, true);
                    }
                }
                
                // On a PC build that is not marked slow, a single logical processor runs logic and
                // animation inline. With more processors, logic runs on a task while the
                // animations update on this thread, and the Wait stops the frame from continuing
                // until that logic is done.
                if (Settings.PhoneType == PhoneType.WindowsPhone_Pc && !Settings.IsSlowMulticorePhone) {
                    if (Settings.LogicalProcessorsNumber == 1) {
                        ThreadedVisibilityAndLogic(gameTime);
                        UpdateAnimationPlayerWithValidation(gameTime);
                        if (CutSceneController.Instance.IsFatherDwarfActive &&
                            CutSceneController.Instance.IsFatherDwarfVisible) {
                            CutSceneController.Instance.FatherDwarf.UpdateAnimation(gameTime, _level.LevelKind, false, false);
                        }
                    }
                    else {
                        if (_gameUpdateTask == null || (_gameUpdateTask != null && _gameUpdateTask.IsCompleted)) {
                            _gameUpdateTask = Task.Factory.StartNew(() => {
                                ThreadedVisibilityAndLogic(gameTime);
                            });
                        }
                        UpdateAnimationPlayerWithValidation(gameTime);
                        
                        if (CutSceneController.Instance.IsFatherDwarfActive &&
                            CutSceneController.Instance.IsFatherDwarfVisible) {
                            CutSceneController.Instance.FatherDwarf.UpdateAnimation(gameTime, _level.LevelKind, false, false);
                        }
                        _gameUpdateTask.Wait();
                    }
                }

                if (_showDrawingStatistics) {
                    string fps = string.Empty;
                    // Frames per second are derived from the logic time, for example 20 ms gives
                    // 1000 / 20 = 50. The check against zero avoids dividing by zero.
                    if (_gameLogic.GameLogicMiliseconds > 0) {
                        fps = "(" + (1000 / _gameLogic.GameLogicMiliseconds) + "fps)";
                    }
                    GameConsole.Instance.WriteLine(
                        "Tiles: " + _gameLogic.TilesDrewNumber +
                        " Doodads: " + _gameLogic.DoodadsDrewNumber +
                        " Items/Crates: " + _gameLogic.ItemsCratesDrewNumber +
                        " | LogicThread=" + _gameLogic.GameLogicMiliseconds + "ms " + fps);
                }

                _virtualGamePad.Update(gameTime);
                // The base update is always told the screen is not covered, whatever the caller
                // passed.
                base.Update(gameTime, otherScreenHasFocus, false);

                // Whenever IsSlowMulticorePhone is set, on any platform, every non-null logic or
                // animation task is awaited here, so no task from this frame outlives it.
                if (Settings.IsSlowMulticorePhone) {
                    Task.WaitAll(new[] { _gameUpdateTask, playerUpdate, fatherDwarfUpdate }.Where(t => t != null).ToArray());
                }
                // On boss levels this requests one forced camera update. RanCameraForcedUpdate
                // latches it so the request is made only once.
                if (_level.Metadata.LevelKind == LevelKind.Boss && !_player.RanCameraForcedUpdate) {
                    _player.RequiresCameraForcedUpdate = true;
                    _player.RanCameraForcedUpdate = true;
                }
            }
        }

        /// <summary>
        /// On autorun levels the player animates only after the start input sets _isAutorunReady.
        /// Every other level kind animates on every call.
        /// </summary>
        private void UpdateAnimationPlayerWithValidation(GameTime gameTime) {
            if (_level.LevelKind == LevelKind.Autorun && _isAutorunReady) {
                _player.UpdateAnimationPlayer(gameTime);
            }
            else if (_level.LevelKind != LevelKind.Autorun) {
                _player.UpdateAnimationPlayer(gameTime);
            }
        }

        /// <summary>
        /// Non-autorun levels run the full logic on every call. Autorun levels run it once before
        /// the start input (through _singleAutorunUpdate) and then on every call once ready.
        /// </summary>
        private void ThreadedVisibilityAndLogic(GameTime gameTime) {                                       
            if (_level.Metadata.LevelKind != LevelKind.Autorun) {
                _gameLogic.UpdateGameLogic(gameTime, true);
            }
            else {
                if (!_isAutorunReady) {
                    if (_singleAutorunUpdate) {
                        _gameLogic.UpdateGameLogic(gameTime, true);
                        _singleAutorunUpdate = false;
                    }
                }
                else {
                    _gameLogic.UpdateGameLogic(gameTime, true);
                }
            }            
        }

        /// <summary>
        /// Both focal helpers add to their value and print distance and width together. The arrow
        /// keys in ProcessInput call them with plus or minus twice the frame time.
        /// </summary>
        private void ChangeFocalDistance(float amount) {
            focalDistance += amount;
            GameConsole.Instance.WriteLine("dist=" + focalDistance + " width=" + focalWidth);
        }

        private void ChangeFocalWidth(float amount) {
            focalWidth += amount;
            GameConsole.Instance.WriteLine("dist=" + focalDistance + " width=" + focalWidth);
        }

        /// <summary>
        /// Called from Update with the frame time in seconds as amount. It handles the autorun
        /// start gate, a set of debug keys that act on every frame a key is held, the debug camera,
        /// and finally the player's own input.
        /// </summary>
        private void ProcessInput(float amount) {
            KeyboardState keyState = Keyboard.GetState();
            var mouseState = Mouse.GetState();

            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);

            // Before an autorun level starts, amount is forced to zero, so camera moves and player
            // input scaled by it have no effect. Any touch, key or gamepad button releases the
            // gate.
            if (_isAutorunReady == false && _level.Metadata.LevelKind == LevelKind.Autorun) {
                amount = 0;
                var anyScreenTapTouch = TouchPanel.GetState().Any();
                if (anyScreenTapTouch || keyState.GetPressedKeys().Any() || LibraryOthers.IsAnyGamePadButtonPressed(gamePadState, PlayerIndex.One)) {
                    _isAutorunReady = true;
                }
            }

            // Home and End set the cheat speed held in PersistedBetweenLevels to 4 and 1.
            if (keyState.IsKeyDown(Keys.Home)) {
                PersistedBetweenLevels.Instance.CheatPlayerSpeed = 4; //Player/Enemies
            }

            if (keyState.IsKeyDown(Keys.End)) {
                PersistedBetweenLevels.Instance.CheatPlayerSpeed = 1; //Player/Enemies
            }

            // F5 rebuilds the texture parameter repository and reapplies it to every doodad
            // texture and every tile texture set. Textures without an entry keep their current
            // values.
            if (keyState.IsKeyDown(Keys.F5)) {
                //reset textures/specular/reflections powers
                PersistedBetweenLevels.Instance.TextureParamsHelpersRepository = LibraryOthers.FillTextureParamsRepository();
                foreach (var doodad in _level.Doodads) {
                    foreach (var texSet in doodad.Textures) {
                        var tpHelper = LibraryOthers.GetTextureSpecularReflection(texSet.Name, PersistedBetweenLevels.Instance.TextureParamsHelpersRepository);
                        if (tpHelper != null) {
                            texSet.SetSpecularReflectionPower(tpHelper);
                        }
                    }
                }
                foreach (var tile in _level.Tiles) {
                    var tpHelper = LibraryOthers.GetTextureSpecularReflection(tile.TextureSet.Name, PersistedBetweenLevels.Instance.TextureParamsHelpersRepository);
                    if (tpHelper != null) {
                        tile.TextureSet.SetSpecularReflectionPower(tpHelper);
                    }
                }
                GameConsole.Instance.WriteLine("Reloaded texture specular & reflection powers.");
            }

            // N and M rotate the father dwarf by 0.001 each frame the key is held.
            if (keyState.IsKeyDown(Keys.N)) {
                CutSceneController.Instance.FatherDwarf.CustomRotation -= 0.001f;
            }

            if (keyState.IsKeyDown(Keys.M)) {
                CutSceneController.Instance.FatherDwarf.CustomRotation += 0.001f;
            }

            if (keyState.IsKeyDown(Keys.F11)) {
                if (!_player.RequiresCameraForcedUpdate) {
                    _player.RequiresCameraForcedUpdate = true;
                }
            }

            // Arrow keys change focal width and distance by twice the frame time. For example,
            // amount 0.016 changes the value by 0.032 per frame, or about 2 units per second held.
            float iAmount = (float)amount;

            if (keyState.IsKeyDown(Keys.Right)) {
                this.ChangeFocalWidth(iAmount * 2.0f);
            }
            else if (keyState.IsKeyDown(Keys.Left)) {
                this.ChangeFocalWidth(-iAmount * 2.0f);
            }

            if (keyState.IsKeyDown(Keys.Up)) {
                this.ChangeFocalDistance(iAmount * 2.0f);
            }
            else if (keyState.IsKeyDown(Keys.Down)) {
                this.ChangeFocalDistance(-iAmount * 2.0f);
            }

            // G and F switch god mode and print a line on every frame the key is held.
            if (keyState.IsKeyDown(Keys.G)) {
                GameConsole.Instance.WriteLine("God mode activated");
                _player.CheatIsGod = true; ;
            }

            if (keyState.IsKeyDown(Keys.F)) {
                GameConsole.Instance.WriteLine("God mode deactivated");
                _player.CheatIsGod = false;
            }

            // F3 and F4 control _showUserInterfaceAndPlayer, which Draw checks for the stats UI
            // and the player model.
            if (keyState.IsKeyDown(Keys.F3)) {
                _showUserInterfaceAndPlayer = true;
            }

            if (keyState.IsKeyDown(Keys.F4)) {
                _showUserInterfaceAndPlayer = false;
            }

            if (keyState.IsKeyDown(Keys.F7)) {
                _showDebugJumpFloatPlaces = true;
            }

            if (keyState.IsKeyDown(Keys.F8)) {
                _showDebugJumpFloatPlaces = false;
            }

            if (keyState.IsKeyDown(Keys.F9)) {
                _showDebugDeathPlaces = true;
            }

            if (keyState.IsKeyDown(Keys.F10)) {
                _showDebugDeathPlaces = false;
            }

            // F1 and F2 also switch the debug camera further down, so the statistics display and
            // the free camera change together.
            if (keyState.IsKeyDown(Keys.F1)) {
                _showDrawingStatistics = true;
            }

            if (keyState.IsKeyDown(Keys.F2)) {
                _showDrawingStatistics = false;
            }

            // Number keys 1 to 9 each select one bloom preset and print its name.
            if (keyState.IsKeyDown(Keys.D1)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.Subtle);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.Subtle);
            }

            if (keyState.IsKeyDown(Keys.D2)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.VSmall);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.VSmall);
            }

            if (keyState.IsKeyDown(Keys.D3)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.Small);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.Small);
            }

            if (keyState.IsKeyDown(Keys.D4)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.Medium);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.Medium);
            }

            if (keyState.IsKeyDown(Keys.D5)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.High);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.High);
            }

            if (keyState.IsKeyDown(Keys.D6)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.VHigh);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.VHigh);
            }

            if (keyState.IsKeyDown(Keys.D7)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.Desaturated);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.Desaturated);
            }

            if (keyState.IsKeyDown(Keys.D8)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.Saturated);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.Saturated);
            }

            if (keyState.IsKeyDown(Keys.D9)) {
                _postProcessingShader.Bloom.SetBloom(BloomPresets.SuperBright);
                GameConsole.Instance.WriteLine("Bloom =" + BloomPresets.SuperBright);
            }

            //Test Light
            if (keyState.IsKeyDown(Keys.U)) {
                // Each key pair raises and lowers one of the four arguments to UpdateLightTest.
                // The first three step by 0.1 and the fourth by 0.01.
                _level.SunLight.UpdateLightTest(0.1f, 0, 0, 0);
            }

            if (keyState.IsKeyDown(Keys.J)) {
                _level.SunLight.UpdateLightTest(-0.1f, 0, 0, 0);
            }

            if (keyState.IsKeyDown(Keys.I)) {
                _level.SunLight.UpdateLightTest(0, 0.1f, 0, 0);
            }

            if (keyState.IsKeyDown(Keys.K)) {
                _level.SunLight.UpdateLightTest(0.0f, -0.1f, 0, 0);
            }

            if (keyState.IsKeyDown(Keys.O)) {
                _level.SunLight.UpdateLightTest(0, 0, 0.1f, 0);
            }

            if (keyState.IsKeyDown(Keys.L)) {
                _level.SunLight.UpdateLightTest(0, 0, -0.1f, 0);
            }

            if (keyState.IsKeyDown(Keys.Y)) {
                _level.SunLight.UpdateLightTest(0, 0, 0, 0.01f);
            }

            if (keyState.IsKeyDown(Keys.H)) {
                _level.SunLight.UpdateLightTest(0, 0, 0, -0.01f);
            }

            if (keyState.IsKeyDown(Keys.P)) {
                _player.WriteToConsolePosition();
            }

            // Delete kills the player with a null argument, which sends the next Update through
            // the death handling.
            if (keyState.IsKeyDown(Keys.Delete)) {
                //kill player
                _player.PlayerDie(null);
            }

            if (_debugCamera == true) {
                if (keyState.IsKeyDown(Keys.F1)) {
                    _debugCamera = false;
                    GameConsole.Instance.WriteLine("DEBUG MODE OFF");
                }

                // The mouse offset from the camera's stored mouse state rotates the camera, scaled
                // by RotationSpeed and frame time. Offsets of 300 pixels or more on either axis
                // are ignored. The cursor is recentred every frame the mouse state differs.
                if (mouseState != _cam.OriginalMouseState) {
                    float xDifference = mouseState.X - _cam.OriginalMouseState.X;
                    float yDifference = mouseState.Y - _cam.OriginalMouseState.Y;
                    if (Math.Abs(xDifference) < 300 && Math.Abs(yDifference) < 300) {
                        _cam.LeftrightRot -= _cam.RotationSpeed * xDifference * amount;
                        _cam.UpdownRot -= _cam.RotationSpeed * yDifference * amount;
                    }
                    Mouse.SetPosition(GraphicsDevice.Viewport.Width / 2, GraphicsDevice.Viewport.Height / 2);
                    _cam.UpdateCamera();
                }
                // The move vector is not normalised, so a diagonal such as W plus D moves sqrt(2)
                // times faster than one key. The total is scaled by amount.
                Vector3 moveVector = new Vector3(0, 0, 0);
                if (keyState.IsKeyDown(Keys.W)) {
                    moveVector += new Vector3(0, 0, -1);
                }
                if (keyState.IsKeyDown(Keys.S)) {
                    moveVector += new Vector3(0, 0, 1);
                }

                if (keyState.IsKeyDown(Keys.D)) {
                    moveVector += new Vector3(1, 0, 0); ;
                }
                if (keyState.IsKeyDown(Keys.A)) {
                    moveVector += new Vector3(-1, 0, 0);
                }

                if (keyState.IsKeyDown(Keys.Q)) {
                    moveVector += new Vector3(0, 1, 0);
                }

                if (keyState.IsKeyDown(Keys.Z)) {
                    moveVector += new Vector3(0, -1, 0);
                }
                _cam.AddToCameraPosition(moveVector * amount);
            }
            else {
                if (keyState.IsKeyDown(Keys.F2) == true) {
                    _debugCamera = true;
                    GameConsole.Instance.WriteLine("DEBUG camera on");
                }
            }

            // The player handles its own controls only while UserInputEnabled is set. It receives
            // both the physical pad state and the merged virtual pad state from Update.
            if (_player.UserInputEnabled) {
                _player.ProcessInput(keyState, gamePadState, amount, _level, _cam, _gameLogic, _virtualGamePadState, GraphicsDevice);
            }
            // F12 flags the level as finished, so the next Update takes the end-level branch.
            if (keyState.IsKeyDown(Keys.F12)) {
                _player.PostponedEndLevel = true;
            }

            // Runs on every call to ProcessInput, after all input has been applied.
            CalculateDynamicResolution();
        }

        /// <summary>
        /// The Back button skips a cut scene by ending the level. On any other level kind it opens
        /// the pause menu.
        /// </summary>
        public override void HandleInput(InputState input) {
            PlayerIndex playerIndex;
            if (input.IsNewButtonPress(Buttons.Back, ControllingPlayer, out playerIndex)) {
                if (_level.LevelKind == LevelKind.CutScene) {
                    _player.PostponedEndLevel = true;
                }
                else {
                    _player.ShowPauseMenu(GraphicsDevice);
                }
            }
        }

        /// <summary>
        /// The player stats UI is rendered first into its own render target. The 3D scene follows
        /// on one of three paths, then debug and reflection overlays, and finally the gamepad and
        /// interface. The stopwatch covers everything up to DrawOthers.
        /// </summary>
        public override void Draw(GameTime gameTime) {
            _drawStopwatch.Reset();
            _drawStopwatch.Start();
            RenderTarget2D playerUi = null;

            if (_showUserInterfaceAndPlayer) {
                //2D UIs (fire effect render)
                if (_player.ShowDiamondsInterface == true || _player.ShowLifesInterface == true ||
                        _level.LevelKind == LevelKind.CutScene) {
                    // Stats are drawn only while UI display is on and diamonds or lives are shown,
                    // or during cut scenes. Otherwise playerUi stays null for DrawInterface.
                    playerUi = _interfaceInstance.DrawPlayerStats(GraphicsDevice, _output, 
                        gameTime, _player, _level);
                }
            } // end if

            //3d
            GraphicsDevice.Clear(Color.CornflowerBlue);
            // The current rasterizer state is saved in rs so it can be restored after the player
            // and father dwarf are drawn with _rasterizerState.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            RasterizerState rs = GraphicsDevice.RasterizerState;

            //Update Water
            DrawWater(gameTime, rs);

            //Draw Reflections
            if (_reflections != null) {
                // The reflection map is rendered before the background clear and the main scene
                // passes.
                _reflections.DrawReflectionMap(gameTime, _player, _rasterizerState, _effect);
            }

            GraphicsDevice.Clear(this._backgroundColor);

            // The shadow path is taken whenever ShadowsQuality is above zero. The other two paths
            // need ShadowsQuality equal to zero and differ by bump mapping, so a negative value
            // matches none of the three.
            if (Settings.ShadowsQuality > 0) {
                DrawShadows(gameTime, rs);
                GraphicsDevice.RasterizerState = _rasterizerState;
                if (_showUserInterfaceAndPlayer) {
                    Drawings.DrawPlayer(gameTime, _cam, AmbientLightPower, _player,
                        _level, _technique, null, _effect);
                }
                if (CutSceneController.Instance.IsFatherDwarfVisible && CutSceneController.Instance.IsFatherDwarfActive) {
                    var fatherDwarf = CutSceneController.Instance.FatherDwarf;
                    // The father dwarf is drawn only after its model reports its vertices are
                    // ready.
                    if (fatherDwarf.Model.AreVerticesReady) {
                        fatherDwarf.Model.Render(_cam, fatherDwarf.PlayerFacing,
                             fatherDwarf.Position, fatherDwarf.Scale,
                             fatherDwarf.RotationQuaternion, fatherDwarf.CustomRotation, Vector3.Zero,
                             _level, AmbientLightPower, _technique, _effect);
                    }
                }
                GraphicsDevice.RasterizerState = rs;

                if (Settings.IsPhone) {
                    Drawings.DrawFakeExplosion(gameTime, _level, _cam, AmbientLightPower, _technique, _gameLogic);
                }
                DrawCommons(gameTime);                
                //Transparents
                Drawings.DrawDoodadsTransparent(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null, false);
                // Shadow map rendering is switched off for the level at the end of the shadow
                // path.
                _level.RenderShadowMap = false;
            }
            else if (Settings.BumpMappingEnabled && Settings.ShadowsQuality == 0) {
                // With bloom on, the scene is drawn into the non-bloom scene target instead of the
                // current target.
                if (Settings.BloomLevel > 0) {
                    // ** First pass (non bloom applied scene texture)            
                    GraphicsDevice.SetRenderTargets(_nonBloomSceneTexture);
                    GraphicsDevice.Clear(this._backgroundColor);
                }
                //dungeon
                Drawings.DrawFloor(gameTime, _level, _cam, AmbientLightPower, _technique, _player);
                if (Settings.IsPhone) {
                    Drawings.DrawFakeExplosion(gameTime, _level, _cam, AmbientLightPower, _technique, _gameLogic);
                }
                DrawCommons(gameTime);
                Drawings.DrawDoodadsTransparent(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null, false);
            }
            else if (!Settings.BumpMappingEnabled && Settings.ShadowsQuality == 0) {
                // Android always draws into the non-bloom scene target on this path, even with
                // bloom off.
                if (Settings.BloomLevel > 0 || Settings.PhoneType == PhoneType.Android) {
                    // ** First pass (non bloom applied scene texture)            
                    GraphicsDevice.SetRenderTargets(_nonBloomSceneTexture);
                    GraphicsDevice.Clear(this._backgroundColor);
                }
                Drawings.DrawFloor(gameTime, _level, _cam, AmbientLightPower, _technique, _player);
                GraphicsDevice.RasterizerState = _rasterizerState;
                if (_showUserInterfaceAndPlayer) {
                    Drawings.DrawPlayer(gameTime, _cam, AmbientLightPower, _player,
                        _level, _technique, null, _effect);
                }

                if (CutSceneController.Instance.IsFatherDwarfVisible && CutSceneController.Instance.IsFatherDwarfActive) {
                    var fatherDwarf = CutSceneController.Instance.FatherDwarf;
                    if (fatherDwarf.Model.AreVerticesReady) {
                        fatherDwarf.Model.Render(_cam, fatherDwarf.PlayerFacing,
                             fatherDwarf.Position, fatherDwarf.Scale,
                             fatherDwarf.RotationQuaternion, fatherDwarf.CustomRotation, Vector3.Zero,
                             _level, AmbientLightPower, _technique, _effect);
                    }
                }

                GraphicsDevice.RasterizerState = rs;
                if (Settings.IsPhone) {
                    Drawings.DrawFakeExplosion(gameTime, _level, _cam, AmbientLightPower, _technique, _gameLogic);
                }
                DrawCommons(gameTime);                
                Drawings.DrawDoodadsTransparent(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null, false);
            }            
            
            if (this._showDebugJumpFloatPlaces) {
                Drawings.DrawJumpFloatingBoxes(GraphicsDevice, _cam, _level, _box);
            }
            // Death-place debugging draws the player, the boss on boss levels, the static death
            // places and every doodad marked as an enemy.
            if (this._showDebugDeathPlaces) {
                _player.DrawBoundingBox(GraphicsDevice, _cam);
                if (_level.LevelKind == LevelKind.Boss) {
                    BossController.Instance.DrawBossBoundingBox(this.GraphicsDevice, _cam);
                }
                Drawings.DrawDeathPlaces(GraphicsDevice, _cam, _level);
                foreach (var enemy in _level.Doodads) {
                    if (enemy.IsEnemy) {
                        enemy.EnemyLogics.DrawBoundingBox(GraphicsDevice, _cam);
                    }
                }
            }
            if (_reflections != null) {
                _reflections.DrawReflections(0, _cam, _level);
            }

            DrawOthers(gameTime);

            // The timing stops here, so the gamepad and interface composition below is not
            // measured.
            _drawStopwatch.Stop();

            // On Android the finished scene texture is copied into the UI render target. The
            // gamepad and interface are drawn into it in one sprite batch, then the target is
            // reset and _fullSceneTexture is pointed at it before returning early.
            if (Settings.PhoneType == PhoneType.Android) {
                GraphicsDevice.SetRenderTarget(_fullSceneRenderTargetWithUi);
                SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
                SpriteBatch.Draw(_fullSceneTexture, _fullSceneRectangle, Color.White);
            }
            // Other platforms open a batch only for the gamepad and call DrawInterface after that
            // batch has ended.
            if (Settings.PhoneType != PhoneType.Android) {
                SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            }

            GraphicsDevice.BlendState = BlendState.Additive;

            // The virtual gamepad is hidden while the pause screen is current.
            if (_screenManager.CurrentScreen != Screens.PauseScreen) {
                _virtualGamePad.Draw(SpriteBatch);
            }

            if (Settings.PhoneType != PhoneType.Android) {
                SpriteBatch.End();
            }

            if (Settings.PhoneType == PhoneType.Android) {
                DrawInterface(gameTime, playerUi);
                SpriteBatch.End();
                GraphicsDevice.SetRenderTarget(null);
                _fullSceneTexture = _fullSceneRenderTargetWithUi;
                return;
            }
            DrawInterface(gameTime, playerUi);
        }
    }
}
