/*
 * Loads, draws, updates and unloads the shared parts of a 3D level screen. Loading runs in three
 * stages: PreLevelLoadContent builds what needs only the device and settings, _level must then be
 * set, PostLevelLoadContent builds everything that depends on that level, and EndLoadContent
 * clears the loading flag and starts the level timer. Each frame's drawing helpers share render
 * state: DrawShadows binds and clears the off-screen scene target, and DrawOthers resolves it
 * through FXAA, bloom and depth of field. Settings flags decide which optional systems exist, so
 * many fields may be null, and BasicUnload disposes whatever the stages created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MideRo.Audio;
using MideRo.Graphics;
using MideRo.Graphics.Abstract;
using MideRo.Graphics.CrystalParticles;
using MideRo.Graphics.Crows;
using MideRo.Graphics.Dust;
using MideRo.Graphics.DustPositioned;
using MideRo.Graphics.FakeShadows;
using MideRo.Graphics.FoliagePositioned;
using MideRo.Graphics.Grass;
using MideRo.Graphics.ItemParticles;
using MideRo.Graphics.Leaf;
using MideRo.Graphics.LeavesOnGround;
using MideRo.Graphics.Lights;
using MideRo.Graphics.ModelBase;
using MideRo.Graphics.ModelBillBoards;
using MideRo.Graphics.Particles;
using MideRo.Graphics.PostProcessing;
using MideRo.Graphics.PostProcessing.DepthOfField;
using MideRo.Graphics.ResurrectionParticles;
using MideRo.Graphics.ShieldParticles;
using MideRo.Graphics.SmokeFireParticles;
using MideRo.Graphics.VolumetricClouds;
using MideRo.Graphics.Water;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Player;
using MideRo.Screens;
using FennoLia.Phone;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics.PackedVector;


namespace MideRo.Screens.Manager
{
    public class RenderingGameScreen: GameScreen
    {
        protected string _levelPath = string.Empty;
        public ContentManager Content;
        public GraphicsDevice GraphicsDevice;
        public GameServiceContainer Services;
        public List<ModelNamed> ModelsDoodads;
        /// <summary>
        /// Filled through a ref argument in PostLevelLoadContent, so the loader may replace the
        /// dictionary; BasicUnload disposes each model's effects and buffers and then sets the
        /// field to null.
        /// </summary>
        public Dictionary<int, BasicModel> ModelsItems;
        /// <summary>
        /// Created empty in PreLevelLoadContent and then passed by ref to the loader together with
        /// ModelsItems.
        /// </summary>
        public Dictionary<int, BasicModel> ModelsCrates;
        

        /// <summary>
        /// Diffuse and normal-map sets for the current level, looked up by string key;
        /// PrepareFloorInstanced needs them, so they are loaded before the floor is prepared.
        /// </summary>
        public Dictionary<string, TextureSet> Textures;
        /// <summary>
        /// Static, so every screen instance sees the same dictionary. Later steps read fixed keys
        /// from it (for light shafts, crows and fake shadows), so those entries must exist before
        /// PostLevelLoadContent runs. BasicUnload disposes it and sets it to null.
        /// </summary>
        public static Dictionary<int, BasicModel> ModelsOthers;
        /// <summary>
        /// Filled only when MaxLeavesPerTree is above zero, and reset to null on unload.
        /// </summary>
        public static List<LeafTreeMapping> LeafTreeMappingsRepository;

        /// <summary>
        /// The batch is created on first access, so GraphicsDevice must already be set by
        /// PreLevelLoadContent by then.
        /// </summary>
        public SpriteBatch SpriteBatch
        {
            get { return _spriteBatch ?? (_spriteBatch = new SpriteBatch(GraphicsDevice)); }
        }

        /// <summary>
        /// Assigned only on the Android post-processing path in DrawOthers, where it points to the
        /// final bloom target or the FXAA target; on other platforms it stays null.
        /// </summary>
        public Texture2D FullSceneTexture
        {
            get
            {
                return _fullSceneTexture;
            }
        }

        public List<Scrap> Scraps;
        /// <summary>
        /// Passed to every drawing helper and to the water and shadow renderers, so all passes
        /// share one ambient level.
        /// </summary>
        protected const float AmbientLightPower = 0.3f;
        /// <summary>
        /// WaitForNonSyncLogic waits on this task.
        /// </summary>
        protected Task gameUpdateNonSync;
        protected ScreenManager _screenManager;
        protected Interface _interfaceInstance;
        protected ConsoleOutput _output;
        protected Effect _effect;
        protected Effect _bbEffect;
        protected Camera _cam;
        protected Level _level;
        
        protected Player.Player _player;
        protected bool _isAutorunReady;
        /// <summary>
        /// Focal distance and focal width are handed to the depth-of-field pass on each frame it
        /// runs.
        /// </summary>
        protected float focalDistance = 10.0f;
        protected float focalWidth = 115.0f;
        protected RenderTarget2D _shadowMap;
        protected RenderTarget2D _nonBloomSceneTexture;
        protected Texture2D _fullSceneTexture;
        protected DofPostProcessor _dofPostProcessor;
        protected FXAA _fxaa;
        protected RenderTarget2D _depthTexture;
        protected GaussianBlur _gaussianBlur;
        protected SmokeFireParticleManager _smokeFireParticleManager;
        protected PostProcessingShader _postProcessingShader;

        /// <summary>
        /// Read from the settings on each access, so a change of technique takes effect on the next
        /// draw call.
        /// </summary>
        protected Technique _technique { get { return Settings.MainShaderTechUsed; } }

        protected RasterizerState _rasterizerState;
        protected GameLogic _gameLogic;
        protected TimeSpan _timeOfLastHourUpdate = new TimeSpan(0);
        protected WaterThreadedDrawCalls _waterThreadedDrawCalls;
        protected ShadowRenderer _shadowThreadedCalls;
        protected LightManager _lightManager;
        protected ParticlesManager _particlesManager;
        protected GrassSystem _grassSystem;
        protected FoliageSystem _foliageSystem;
        protected LeafSystem _leafSystem;
        protected LeavesOnGroundSystem _leavesOnGroundSystem;
        protected DustSystem _dustSystem;
        protected ItemParticleSystem _itemParticleSystem;
        protected CrystalParticleSystem _crystalParticleSystem;
        protected ResParticleSystem _resParticlesSystem;
        protected DustPositionedSystem _dustPositionedSystem;
        protected ModelBillBoardSystem _modelBillBoardSystem;
        protected DualTextureEffect _dualTextureEffect;
        /// <summary>
        /// Becomes true after the first BasicUpdate, so crates are processed only once per load.
        /// </summary>
        protected bool _areCratesProcessed;


        protected bool _showUserInterfaceAndPlayer = true;
        protected AudioManager _audioManager;
        protected SpriteBatch _spriteBatch;
        protected CloudManager _cloudManager;

        /// <summary>
        /// Holds only the particle systems whose settings enabled them. DrawOthers draws them in
        /// the order they were added, and BasicUnload disposes and clears the list.
        /// </summary>
        protected List<IParticles2D> _particleSystems;

        protected CrowSystem _crowSystem;

        /// <summary>
        /// Its elapsed milliseconds are measured against a 29 ms budget by
        /// CalculateDynamicResolution.
        /// </summary>
        protected Stopwatch _drawStopwatch = new Stopwatch();
        protected FakeShadowSystem _fakeShadowSystem;
        protected RenderTarget2D _fullSceneRenderTargetWithUi;
        protected Rectangle _fullSceneRectangle;
        protected Dictionary<ParticlesKind, Texture2D> _dicParticlesTextures;
        /// <summary>
        /// Stays true until the first UpdateAudio call. That call starts cut-scene music, which
        /// PostLevelLoadContent does not start.
        /// </summary>
        private bool _startPlayingCutSceneAudio = true;
        protected Dictionary<DustPositionedKind, Texture2D> _dicParticlesPosTextures;
        protected Task _gameUpdateTask;
        protected Task _waterUpdateTask;
        /// <summary>
        /// Holds how long constructing the player took, in milliseconds.
        /// </summary>
        private int miliseconds;

        public RenderingGameScreen(ScreenManager screenManager)
        {
            // Marks each unobserved task exception as observed and writes every inner message to
            // the game console. Because the Handle callback returns true for every inner
            // exception, none is rethrown.
            TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
            {
                eventArgs.SetObserved();
                eventArgs.Exception.Handle(ex =>
                {
                    GameConsole.Instance.WriteLine(ex.Message);
                    return true;
                });
            };

            TransitionOnTime = TimeSpan.FromSeconds(1.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            _screenManager = screenManager;

            // Each screen owns its own content manager over the game's services, and asset paths
            // are relative to the Content folder.
            Content = new ContentManager(screenManager.Game.Services, "Content");
        }

        /// <summary>
        /// Must run before PostLevelLoadContent, which reads the effect, camera, audio manager,
        /// interface, blur and post-processing objects created here. The two IncrementLoadState
        /// calls advance the screen manager's loading progress.
        /// </summary>
        protected void PreLevelLoadContent()
        {
            Services = _screenManager.Game.Services;
            GraphicsDevice = _screenManager.GraphicsDevice;
            // The blur exists only with soft shadows and a shadow quality above zero, and is sized
            // to the shadow map. Otherwise it stays null and the ShadowRenderer receives null.
            if (Settings.SoftShadows && Settings.ShadowsQuality > 0)
            {
                _gaussianBlur = new GaussianBlur();
                _gaussianBlur.Initialize(GraphicsDevice, Content, Settings.GetShadowMapResolutionX(), Settings.GetShadowMapResolutionY());   
            }
            

            Drawings.Load();

            // The list of item indexes is replaced with an empty one on every load.
            PersistedBetweenLevels.ItemsIndexes = new List<int>();

            // Loads all the items and crates.
            ModelsCrates = new Dictionary<int, BasicModel>();

            _dualTextureEffect =  new DualTextureEffect(GraphicsDevice);
            // The camera sits ten units along +Z and looks at the origin, and a 2×2 orthographic
            // projection means quads spanning -1..1 fill the view. The gradient texture goes into
            // the second texture slot of this effect, which the interface receives.
            _dualTextureEffect.View = Matrix.CreateLookAt (Vector3.UnitZ * 10, Vector3.Zero, Vector3.UnitY);
            _dualTextureEffect.Projection = Matrix.CreateOrthographic(2, 2, 0.1f, 1000.0f);
            _dualTextureEffect.VertexColorEnabled = false;
            _dualTextureEffect.Texture2 = Content.Load<Texture2D>(@"Interface\gradientText");
            this.ScreenManager.IncrementLoadState();
            
            GameConsole.Instance.WriteLine(GamePad.GetState(PlayerIndex.One).IsConnected ? "System->Found gamepad!" : "System->No gamepad available.");
            var fontMy = Content.Load<SpriteFont>(@"Fonts\myFont");
            
            var fontKootenay = Content.Load<SpriteFont>(@"Fonts\Kootenay");

            _audioManager = new AudioManager();
            _audioManager.Initialize(Content, false);

            // Loads the required effect.
            _effect = LibraryOthers.LoadEffect("effects", Content, GraphicsDevice);
            // Drawings is used statically by every drawing helper below, so it must share the main
            // effect before any draw.
            Drawings.Effect = _effect;


            // Inits all the entities within the level (particles, characters, etc...)
            PersistedBetweenLevels.Instance.Init(Content, _effect, ScreenManager);

            // The interface places its notices from the icon positions that Init sets.
            _interfaceInstance = new Graphics.Interface(GraphicsDevice, fontMy, fontKootenay, _dualTextureEffect, Content);

            _cam = new Camera(GraphicsDevice);

            _fxaa = new FXAA(Content, GraphicsDevice);
            // The same three-way condition guards binding this target in DrawShadows and resolving
            // it in DrawOthers. All three places must stay in step, or the draw code will meet a
            // null target.
            if (Settings.BloomLevel > 0 || Settings.IsDepthOfFieldEnabled || Settings.PhoneType == PhoneType.Android)
            {
                var pp = GraphicsDevice.PresentationParameters;
                int msCount = 0;
                // With depth of field, multisampling is turned off by keeping a count of zero. The
                // scene target and the depth target bound beside it then share the same sample
                // count.
                if (!Settings.IsDepthOfFieldEnabled)
                {
                    msCount = pp.MultiSampleCount;
                }
                // The target is created at render resolution, not device resolution.
                // DiscardContents means its pixels are not kept once another target is bound.
                _nonBloomSceneTexture = new RenderTarget2D(GraphicsDevice, Settings.xRenderRes, Settings.yRenderRes , false, pp.BackBufferFormat, pp.DepthStencilFormat,
                    msCount, RenderTargetUsage.DiscardContents);
                if (Settings.IsDepthOfFieldEnabled)
                {
                    // The depth target is made at render resolution, the same size as the scene
                    // target it is bound with.
                    _depthTexture = new RenderTarget2D(GraphicsDevice, Settings.xRenderRes , Settings.yRenderRes , false, SurfaceFormat.Rg32, DepthFormat.Depth24Stencil8, msCount, RenderTargetUsage.DiscardContents);
                    _dofPostProcessor = new DofPostProcessor(GraphicsDevice, Content);
                }
                _postProcessingShader = new PostProcessingShader(Content, GraphicsDevice);
                
            }
            this.ScreenManager.IncrementLoadState();
            // Filled after Init, so the models it relies on are already loaded.
            ModelsOthers = PersistedBetweenLevels.Instance.FillOtherModels();

            


            if (Settings.AreCloudsEnabled)
            {
                _cloudManager = new CloudManager(_cam, Content, GraphicsDevice);
            }
            // On Android, a target and rectangle covering the full device resolution are also
            // created; BasicUnload disposes the target.
            if (Settings.PhoneType == PhoneType.Android)
            {
                _fullSceneRenderTargetWithUi = new RenderTarget2D(GraphicsDevice, Settings.xDeviceRes, Settings.yDeviceRes);
                _fullSceneRectangle = new Rectangle(0, 0 , Settings.xDeviceRes,Settings.yDeviceRes);
            }
        }

        /// <summary>
        /// Requires _level to be set and PreLevelLoadContent to have run. It loads level-specific
        /// models, textures, the player, audio, particle and foliage systems, the shadow map and
        /// fog, advancing the load state between groups.
        /// </summary>
        protected void PostLevelLoadContent()
        {
            // Clouds are dropped for a level without cloud metadata even when they are enabled in
            // the settings.
            if (_level.CloudMetadata == null)
            {
                _cloudManager = null;
            }
            if (_cloudManager != null)
            {
                _cloudManager.Init(_level);
                _level.CloudManager = _cloudManager;
            }
            ScreenManager.CurrentLevel = _level;
            // The camera receives the water height only when the level defines water.
            if (_level.IsWaterDefined)
            {
                _level.Water.SetWater(GraphicsDevice, GraphicsDevice.PresentationParameters, Content);
                _level.Water.DefineWaterRectangle();
                _cam.WaterHeight = _level.Water.WaterHeightY;
            }

            if (_level.FakeLightShafts != null)
            {
                foreach (FakeLightShaft item in _level.FakeLightShafts)
                {
                    // Each light shaft takes the model under key 7 of ModelsOthers, and the cast
                    // requires that entry to be a ModelNamed.
                    item.SetModelAndTextures((ModelNamed)ModelsOthers[7]);
                }
            }
            if (Settings.IsSmokeFireParticleSystemEnabled)
            {
                _level.SetSmokeFireParticles(_smokeFireParticleManager);
            }
            
            this.ScreenManager.IncrementLoadState();
            GameConsole.Instance.WriteLine("Start loading models.");
            ModelsDoodads = PersistedBetweenLevels.Instance.FillModelsListBasedOn(_level);

            this.ScreenManager.IncrementLoadState();
            GameConsole.Instance.WriteLine("Start loading textures.");
            Textures = PersistedBetweenLevels.Instance.FillTexturesBasedOn(_level);

            // Runs after FillTexturesBasedOn, because the instanced floor is built from Textures.
            _level.PrepareFloorInstanced(Textures);
            
            GameConsole.Instance.WriteLine("Start loading items/crates.");
            PersistedBetweenLevels.Instance.FillCratesItemsBasedOn(_level, ref ModelsItems, ref ModelsCrates);
            // SetModelIDs runs after the doodad list is filled, since it matches the level against
            // that list.
            PersistedBetweenLevels.Instance.SetModelIDs(ref _level, ref ModelsDoodads);

            this.ScreenManager.IncrementLoadState();
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The path is built with the platform separator, giving Data, Player, dwarf2.ms3d. The
            // player needs the level, camera, interface and audio manager, which all exist by now.
            _player = new Player.Player("Data" + Path.DirectorySeparatorChar + "Player" + Path.DirectorySeparatorChar +
                "dwarf2.ms3d", GraphicsDevice, _level, _cam, _interfaceInstance, ScreenManager, _audioManager);
            stopWatch.Stop();
            
            miliseconds =(int)stopWatch.ElapsedMilliseconds;
            _audioManager.PlayerInstance = _player;

            ScreenManager.Player = _player;

            // The main theme loops at the default volume. Cut-scene levels only load it here and
            // leave playback to UpdateAudio; other levels start it at once and pause it when sound
            // is off, so it can resume later.
            if (_level.MusicMainTheme != null)
            {
                _level.MusicMainTheme.Load(Content);
                MediaPlayer.IsRepeating = true;
                MediaPlayer.Volume = Settings.DefaultMusicVolume;

                if(_level.LevelKind != LevelKind.CutScene)
                {
                    MediaPlayer.Play(_level.MusicMainTheme.Music);
                    if (!Settings.IsSoundEnabled)
                    {
                        MediaPlayer.Pause();
                    }
                }
                
            }

            // Ambient music is started for the player and then stopped right away when sound is
            // disabled.
            if (_level.MusicAmbient != null)
            {
                _level.MusicAmbient.Load(Content);
                _audioManager.PlayAmbientMusic(_level.MusicAmbient, _player);
                if (!Settings.IsSoundEnabled)
                {
                    _audioManager.StopPlaying();
                }
            }

            // The camera's starting position depends on the player, so this comes after the player
            // is created.
            _cam.UpdateStartingPosition(_level, _player);

            
            _audioManager.LoadSoundsForLevel(_level, Content, _player);
            this.ScreenManager.IncrementLoadState();
            
            GameConsole.Instance.WriteLine("Start Y analysis.");
            _level.PerformYAnalysis();
            _player.MakePlayerAppearOnStart();
            _level.EditorUpdateFloatingGroundsElevators();
            // Water is prepared here and disposed in BasicUnload without checking IsWaterDefined,
            // so the code relies on the level always holding a Water object.
            _level.Water.PrepareWater(_level);


            // Tiles are sorted before sector tiles are assigned and the tile cache is
            // pre-calculated.
            _level.SortTiles();
            _level.SetSectorTiles();
            _level.PreCalculateTilesCache();
            _level.SortItemsCrates();
            

            if (Settings.ShadowsQuality > 0)
            {
                 int shadowMapSizeX = Settings.GetShadowMapResolutionX();
                 int shadowMapSizeY = Settings.GetShadowMapResolutionY();
                 // The shadow map uses the same resolution as the blur, a two-channel float
                 // format, a depth-stencil buffer and no multisampling. PreserveContents keeps its
                 // pixels after other targets are bound, until the map is sampled.
                 _shadowMap = new RenderTarget2D(GraphicsDevice, shadowMapSizeX, shadowMapSizeY, false,
                    SurfaceFormat.Rg32, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PreserveContents);
            }
            
            _rasterizerState = new RasterizerState();
            // This state culls clockwise faces and is handed to both the water and the shadow
            // passes.
            _rasterizerState.CullMode = CullMode.CullClockwiseFace;

            
            _level.SunLight.UpdatePosition(_level);
            // The bloom preset comes from the sun light's preset id. The post-processing shader
            // exists here because bloom above zero is part of the condition that created it.
            if (Settings.BloomLevel > 0)
            {
                _postProcessingShader.Bloom.SetBloom((BloomPresets)_level.SunLight.BloomPresetId);
            }

            // One billboard effect is shared by the particle manager, foliage, grass, leaves, dust
            // and the other particle systems.
            _bbEffect = LibraryOthers.LoadEffect("Billboard", Content, GraphicsDevice);
            _particlesManager = new ParticlesManager(_bbEffect, _cam, GraphicsDevice, Content);

            this.ScreenManager.IncrementLoadState();
            if (Settings.IsFoliageEnabled)
            {
                var textures = PersistedBetweenLevels.Instance.FillFoliageTextures(_level.FoliageElements);
                _foliageSystem = new FoliageSystem(_level, _cam, 0.1f, textures, _bbEffect, GraphicsDevice);
                _foliageSystem.UpdateFoliageElements(_level);
            }
            
            if (Settings.MaxGrassPerTile > 0 && !_level.DefaultGrassDisabled)
            {
                _grassSystem = new GrassSystem(_level, _cam, 0.1f, PersistedBetweenLevels.Instance.FillGrassList(), PersistedBetweenLevels.Instance.FillDryGrassList(), PersistedBetweenLevels.Instance.FillFlowersList(), _bbEffect,
                                               GraphicsDevice);
            }

            _particleSystems = new List<IParticles2D>();

            // One set of green, yellow and brown leaf textures is shared by both systems. The
            // falling-leaf system receives the ground system, and the ground system is added to
            // the list first, so it is drawn first.
            if (Settings.MaxLeavesPerTree > 0)
            {
                LeafTreeMappingsRepository = LibraryOthers.FillLeafTreeMappingsRepository();
                var green = PersistedBetweenLevels.Instance.FillLeavesList(LeafKinds.Green);
                var yellow = PersistedBetweenLevels.Instance.FillLeavesList(LeafKinds.Yellow);
                var brown = PersistedBetweenLevels.Instance.FillLeavesList(LeafKinds.Brown);

                _leavesOnGroundSystem = new LeavesOnGroundSystem(_level, _cam, green, yellow, brown, _bbEffect,
                                                                 GraphicsDevice);

                _leafSystem = new LeafSystem(_level, _cam, _leavesOnGroundSystem, green, yellow, brown,
                                             _bbEffect,
                                             GraphicsDevice);

                _particleSystems.Add(_leavesOnGroundSystem);
                _particleSystems.Add(_leafSystem);
            }
            if (Settings.MaxDustAtOnce > 0)
            {
                // The dust texture file is the behavior's enum name in lower case under
                // Billboards/Dust.
                _dustSystem = new DustSystem(_level, _cam, _bbEffect, GraphicsDevice,
                                             Content.Load<Texture2D>(@"Billboards" + Path.DirectorySeparatorChar + "Dust" + Path.DirectorySeparatorChar +
                                                                     _level.DustBehavior.ToString().ToLower()), _level.DustBehavior);
                _particleSystems.Add(_dustSystem);
            }

            if (Settings.IsBillBoardingEnabled > 0)
            {
                _modelBillBoardSystem = new ModelBillBoardSystem(_level, _cam, _bbEffect, GraphicsDevice);
                _particleSystems.Add(_modelBillBoardSystem);
            }



            // The two particle texture dictionaries are loaded if any of their three consumers is
            // enabled. The positioned dictionary is built from the first one.
            if (Settings.AreResurrectionParticlesEnabled || Settings.AreEndLevelParticlesEnabled || Settings.MaxItemParticlesPerItem > 0)
            {
                _dicParticlesTextures = PersistedBetweenLevels.Instance.FillParticles();
                _dicParticlesPosTextures = PersistedBetweenLevels.Instance.FillParticlesPositioned(_dicParticlesTextures);
            }

            if (Settings.AreResurrectionParticlesEnabled)
            {
                _resParticlesSystem = new ResParticleSystem(_cam, _bbEffect, GraphicsDevice, _dicParticlesTextures, _level);
                _particleSystems.Add(_resParticlesSystem);
            }

            // Lights are always created off phones, and on phones only when phone lights are
            // enabled. The manager receives the resurrection system, which is null when those
            // particles are disabled.
            if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
            {
                _lightManager = new LightManager(10, _resParticlesSystem);
                _level.LightManager = _lightManager;
            }


            

            if (Settings.MaxItemParticlesPerItem > 0)
            {
                _itemParticleSystem = new ItemParticleSystem(_cam, _bbEffect, GraphicsDevice,
                                                             Content.Load<Texture2D>(@"Billboards" + Path.DirectorySeparatorChar + "Dust" + Path.DirectorySeparatorChar +"blue"),
                                                             Content.Load<Texture2D>(@"Billboards" + Path.DirectorySeparatorChar + "Dust" + Path.DirectorySeparatorChar + "red"),
                                                             _player, _level);
                _particleSystems.Add(_itemParticleSystem);
            }

            if (Settings.MaxCrystalParticlesPerCrystal > 0)
            {
                _crystalParticleSystem = new CrystalParticleSystem(_cam, _bbEffect, GraphicsDevice,
                                                                   Content.Load<Texture2D>(@"Billboards" + Path.DirectorySeparatorChar + "Dust" + Path.DirectorySeparatorChar + "blue2"),
                                                                   Content.Load<Texture2D>(@"Billboards" + Path.DirectorySeparatorChar +"Dust"+Path.DirectorySeparatorChar+"red"),
                                                                   _player, _level);
                _particleSystems.Add(_crystalParticleSystem);
            }

            // The water and shadow renderers share the level, camera, player, main effect and
            // ambient power.
            _waterThreadedDrawCalls = new WaterThreadedDrawCalls(_level,_cam, _player, _effect, AmbientLightPower);

            if (Settings.AreCrowsEnabled)
            {
                // Crows use the models under keys 3 and 4 of ModelsOthers.
                _crowSystem = new CrowSystem(ModelsOthers[3], ModelsOthers[4]);
            }
            _shadowThreadedCalls = new ShadowRenderer(_level, _cam, _player, _effect, AmbientLightPower, _gaussianBlur);




            this.ScreenManager.IncrementLoadState();

            Scraps = new List<Scrap>();

            // Creates the output console.
            _output = new ConsoleOutput();

            // The player's last checkpoint starts at the level's starting tile.
            _player.LastCheckPointVisited = new CheckPointVisited(_level.StartingTile, _level, _player);
            GameConsole.Instance.WriteLine("Calculate necessary bboxes");
            _level.CalculateBboxes();
            
            PersistedBetweenLevels.IsFixupCameraActive = true;
            // On phones with dynamic fog, the view distance is computed for most levels. Boss
            // levels and the three listed level ids keep a fog multiplier of 1.0 instead.
            if (Settings.IsPhone && Settings.IsDynamicFogDistanceEnabled)
            {
                if (_level.LevelKind != LevelKind.Boss && _level.Metadata.LevelId != 16 && _level.Metadata.LevelId != 14 && _level.Metadata.LevelId != 15 )
                {
                    _level.SetFogViewDistance();
                }
                else
                {
                    _level.FogMultiplier = 1.0f;
                }
            }


            // The fog values are pushed into the main effect after SetFogViewDistance may have
            // changed them. FogColor is read through Value, so the level must provide a color.
            _effect.Parameters["FogColor"].SetValue(_level.FogColor.Value);
            _effect.Parameters["FogNear"].SetValue(_level.FogNear);
            _effect.Parameters["FogFar"].SetValue(_level.FogFar);

            if (Settings.FakeShadowsLevel > 0)
            {
                // Fake shadows use the model under key 6 of ModelsOthers.
                _fakeShadowSystem = new FakeShadowSystem(ModelsOthers[6]);
            }
        }


        /// <summary>
        /// Meant as the last load step: it forces a full collection so loading garbage is cleared
        /// before play, ends the loading state and starts the level timer.
        /// </summary>
        protected void EndLoadContent()
        {
            System.GC.Collect();
            _screenManager.IsLoading = false;
            _level.Timer.Start();
        }

        internal void DrawInterface(GameTime gameTime, RenderTarget2D gui)
        {
            // The flags are derived from the current screen. For example, Options sets
            // showAccount, hides narrative elements and draws the button bar, while PauseScreen
            // shows the options tick and also hides narrative elements.
            bool showAccount = _screenManager.CurrentScreen == Screens.HighScoresConfirmation ||
                               _screenManager.CurrentScreen == Screens.Options ||
                               _screenManager.CurrentScreen == Screens.Promotional;
            bool showTickForOptions = _screenManager.CurrentScreen == Screens.PauseScreen ||
                                      _screenManager.CurrentScreen == Screens.OptionsRestart;
            bool showErrorMessageHighScores = _screenManager.CurrentScreen == Screens.GameOverScreen;
            bool hideInterfaceElementsForNonNarativeScreens = _screenManager.CurrentScreen == Screens.Options ||
                                                              _screenManager.CurrentScreen == Screens.OptionsRestart ||
                                                              _screenManager.CurrentScreen == Screens.MainMenu ||
                                                              _screenManager.CurrentScreen == Screens.PauseScreen ||
                                                              _screenManager.CurrentScreen == Screens.Promotional;

            bool drawButtonBar = _screenManager.CurrentScreen == Screens.Options ||
                                 _screenManager.CurrentScreen == Screens.OptionsRestart ||
                                 _screenManager.CurrentScreen == Screens.MainMenu ||
                                 _screenManager.CurrentScreen == Screens.Promotional;

            // Stats appear on an autorun level until _isAutorunReady becomes true.
            bool statsAreDisplayed = !_isAutorunReady &&
                                      _level.Metadata.LevelKind == LevelKind.Autorun;

            _interfaceInstance.DrawInterface(GraphicsDevice, SpriteBatch, _output, gameTime, _player, showAccount, showTickForOptions, showErrorMessageHighScores, _level, hideInterfaceElementsForNonNarativeScreens, statsAreDisplayed, drawButtonBar);
            // The extra GUI target is drawn additively only while the diamonds or lives panel is
            // visible and a target was given. Android draws it into a rectangle, and other
            // platforms draw it at a position.
            if (_player.ShowDiamondsInterface || _player.ShowLifesInterface)
            {
                if (gui != null)
                {
                    GraphicsDevice.BlendState = BlendState.Additive;
                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        SpriteBatch.Draw(gui, _interfaceInstance.AndroidRectanglePosition, Color.White);
                    }
                    else
                    {
                        SpriteBatch.Draw(gui, _interfaceInstance.Position,  Color.White);
                    }
                }
            }
        }

        /// <summary>
        /// Lets a background logic run still in progress finish, as it uses the screen's content;
        /// its failure is not raised here.
        /// </summary>
        protected void WaitForNonSyncLogic()
        {
            try
            {
                // With no background task, nothing is awaited.
                gameUpdateNonSync?.Wait();
            }
            catch (AggregateException)
            {
            }
        }

        /// <summary>
        /// Releases everything the load stages created, then runs the base unload and a full
        /// collection that waits for finalizers. Music is stopped before its track is disposed, and
        /// the shared static collections are reset to null.
        /// </summary>
        protected void BasicUnload()
        {
            MediaPlayer.Stop();
            if(_level.MusicMainTheme != null && _level.MusicMainTheme.Music != null && ! _level.MusicMainTheme.Music.IsDisposed) 
                _level.MusicMainTheme.Music.Dispose();
            Scraps = null;
            PersistedBetweenLevels.Instance.Reset();
            LeafTreeMappingsRepository = null;
            
            if (_shadowMap != null) _shadowMap.Dispose();
            if (_shadowThreadedCalls != null) _shadowThreadedCalls.Dispose();
            if (_nonBloomSceneTexture != null && !_nonBloomSceneTexture.IsDisposed) _nonBloomSceneTexture.Dispose();
            if (_depthTexture != null && !_depthTexture.IsDisposed) _depthTexture.Dispose();
            if(_dofPostProcessor != null) _dofPostProcessor.FlushCache();
            if(_fxaa != null)_fxaa.Dispose();
            _interfaceInstance.Dispose();
            if (_gaussianBlur != null)_gaussianBlur.Dispose();
            if (_postProcessingShader != null) _postProcessingShader.Bloom.Dispose();
            _level.Water.Dispose();
            Drawings.Dispose();
            if (_smokeFireParticleManager != null)_smokeFireParticleManager.Dispose();


            // For each model, the effects of every mesh are disposed, then each part's vertex
            // buffer, index buffer and effect. The same pattern is repeated for items, crates and
            // the static other-models dictionary.
            if (ModelsDoodads != null)
            {
                foreach (ModelNamed item in ModelsDoodads)
                {
                    foreach (TextureSet item2 in item.Textures)
                    {
                        if (item2.Diffuse != null) item2.Diffuse.Dispose();
                        if (item2.NormalMap != null) item2.NormalMap.Dispose();
                    }

                    foreach (ModelMesh item3 in item.Model.Meshes)
                    {
                        foreach (Effect effect in item3.Effects)
                        {
                            effect.Dispose();
                        }

                        foreach (ModelMeshPart item4 in item3.MeshParts)
                        {
                            item4.VertexBuffer.Dispose();
                            item4.IndexBuffer.Dispose();
                            item4.Effect.Dispose();
                        }
                    }

                    item.Model = null;
                    item.Textures = null;
                }
            }
            ModelsDoodads = null;
            if (ModelsItems != null)
            {
                foreach (KeyValuePair<int, BasicModel> item in ModelsItems)
                {
                    foreach (ModelMesh item3 in item.Value.Model.Meshes)
                    {
                        foreach (Effect effect in item3.Effects)
                        {
                            effect.Dispose();
                        }

                        foreach (ModelMeshPart item4 in item3.MeshParts)
                        {
                            item4.VertexBuffer.Dispose();
                            item4.IndexBuffer.Dispose();
                            item4.Effect.Dispose();
                        }
                    }
                }
            }
            ModelsItems = null;

            if (ModelsCrates != null)
            {
                foreach (KeyValuePair<int, BasicModel> item in ModelsCrates)
                {
                    foreach (ModelMesh item3 in item.Value.Model.Meshes)
                    {
                        foreach (Effect effect in item3.Effects)
                        {
                            effect.Dispose();
                        }

                        foreach (ModelMeshPart item4 in item3.MeshParts)
                        {
                            item4.VertexBuffer.Dispose();
                            item4.IndexBuffer.Dispose();
                            item4.Effect.Dispose();
                        }
                    }
                }
            }
            ModelsCrates = null;


            if (ModelsOthers != null)
            {
                foreach (KeyValuePair<int, BasicModel> item in ModelsOthers)
                {
                    foreach (ModelMesh item3 in item.Value.Model.Meshes)
                    {
                        foreach (Effect effect in item3.Effects)
                        {
                            effect.Dispose();
                        }

                        foreach (ModelMeshPart item4 in item3.MeshParts)
                        {
                            item4.VertexBuffer.Dispose();
                            item4.IndexBuffer.Dispose();
                            item4.Effect.Dispose();
                        }
                    }
                }
            }
            ModelsOthers = null;

            if(Textures != null)
            foreach (KeyValuePair<string, TextureSet> item in Textures)
            {
                if (item.Value.Diffuse != null) item.Value.Diffuse.Dispose();
                if (item.Value.NormalMap != null) item.Value.NormalMap.Dispose();
            }
            Textures = null;

            // Each tile's floor buffer is disposed before the level itself.
            foreach (LevelTile item2 in _level.Tiles)
            {
                if (item2.FloorBuffer != null) item2.FloorBuffer.Dispose();
            }
            if (_level.Skybox != null) _level.Skybox.Dispose();
            _level.Dispose();
            if (_grassSystem != null)_grassSystem.Dispose();
            if (_foliageSystem != null) _foliageSystem.Dispose();
            if (_particlesManager != null) _particlesManager.Dispose();
            if (_cloudManager != null) _cloudManager.Dispose();
            // The particle systems are disposed and the list is cleared.
            foreach (IParticles2D particlesSystem in _particleSystems)
                particlesSystem.Dispose();
            _particleSystems.Clear();

            _effect.Dispose();
            _bbEffect.Dispose();
            if (_fullSceneRenderTargetWithUi != null) _fullSceneRenderTargetWithUi.Dispose();
            
            base.UnloadContent();
            
            System.GC.Collect();
            // Waiting for pending finalizers lets resources released by the collection finish
            // before the next screen loads.
            System.GC.WaitForPendingFinalizers();
        }


        /// <summary>
        /// Advances per-frame level state. Transparency advances at double speed off phones, so a
        /// 16 ms step becomes 32. Crates are processed once, on the first call. Daytime advances
        /// only when the sun's day-night cycle is active.
        /// </summary>
        protected void BasicUpdate(GameTime gameTime, float timeDifference)
        {
            if (Settings.IsPhone)
            {
                _level.UpdateTransparency(timeDifference);    
            }
            else
            {
                _level.UpdateTransparency(timeDifference * 2.0f);
            }
            
            if (!_areCratesProcessed)
            {
                foreach (LevelTile tile in _level.Tiles)
                {
                    tile.UpdateCrates();
                }
                _areCratesProcessed = true;
            }

            if (_level.SunLight.IsDayNightCycleActive)
            {
                PersistedBetweenLevels.Instance.UpdateDayTime(gameTime, _level);
            }
        }

        /// <summary>
        /// RenderShadowMap is cleared for the water pass, and DrawShadows sets it again afterwards.
        /// Water is drawn only when the level has water and the player's position enables the water
        /// sector.
        /// </summary>
        protected void DrawWater(GameTime gameTime, RasterizerState backupRasterizerState)
        {
            _level.RenderShadowMap = false;
            if (_level.IsWaterDefined && _player.DrawWaterSector)
            {
                // Below four logical processors, or on Android, water is drawn on the calling
                // thread with true; otherwise it is drawn on a task with false.
                if(Settings.LogicalProcessorsNumber < 4 || Settings.PhoneType==PhoneType.Android)
                {
                    _waterThreadedDrawCalls.DrawWater(gameTime, GraphicsDevice, _rasterizerState, backupRasterizerState, true, _technique,_foliageSystem);
                }
                else
                {
                    if (_waterUpdateTask == null || (_waterUpdateTask != null && _waterUpdateTask.IsCompleted))
                    {
                        _waterUpdateTask = Task.Factory.StartNew(() => ThreadedWaterDraw(gameTime, GraphicsDevice, _rasterizerState, backupRasterizerState));
                    }
                    // The frame blocks until the water task finishes, so the task's drawing does
                    // not overlap later device use. A new task starts only when none exists or the
                    // previous one has completed.
                    _waterUpdateTask.Wait();
                }
            }
        }

        void ThreadedWaterDraw(GameTime gameTime, GraphicsDevice graphicsDevice, RasterizerState rasterizerState, RasterizerState backupRasterizerState)
        {
            _waterThreadedDrawCalls.DrawWater(gameTime, graphicsDevice, rasterizerState, backupRasterizerState, false, _technique, _foliageSystem);
        }


        /// <summary>
        /// Draws the level's doodads, checkpoints (including those being removed), items and crates
        /// (including items being removed), scraps, and crows when present, all with the shared
        /// ambient power and technique.
        /// </summary>
        protected void DrawCommons(GameTime gameTime)
        {
            Drawings.DrawDoodads(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null, false);
            Drawings.DrawCheckPoints(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null);
            Drawings.DrawCheckPointsToRemove(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null);
            Drawings.DrawItemsCrates(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null);
            Drawings.DrawItemsToRemove(gameTime, _level, _cam, AmbientLightPower, _technique, _player, null);
            Drawings.DrawScraps(gameTime, Scraps, _cam, AmbientLightPower, _technique, _level);
            if (_crowSystem != null)
            {
                _crowSystem.Draw(_cam, _level, AmbientLightPower, _technique, null);
            }
        }

        /// <summary>
        /// Renders the shadow map with a less-or-equal depth test and additive blending, and
        /// switches the draw path to untextured rendering. The result is stored in the level's
        /// shadow texture. Then the off-screen scene target is bound and cleared, and the floor is
        /// drawn into it.
        /// </summary>
        protected void DrawShadows(GameTime gameTime, RasterizerState backupRasterizerState)
        {
            var newDepthStencilState = new DepthStencilState {DepthBufferFunction = CompareFunction.LessEqual};
            GraphicsDevice.DepthStencilState = newDepthStencilState;
            GraphicsDevice.BlendState = BlendState.Additive;

            PersistedBetweenLevels.RenderWithNoTextures = true;
            // Below three logical processors, the shadow map is drawn directly; otherwise it is
            // drawn on a task that is waited on at once. Both paths store the returned target in
            // the level.
            if (Settings.LogicalProcessorsNumber < 3)
            {
                _level.ShadowMapTexture2D = _shadowThreadedCalls.DrawShadows(gameTime, GraphicsDevice, _rasterizerState,
                                                                             backupRasterizerState, _shadowMap);
            }
            else
            {
                Task.Factory.StartNew<Texture2D>
                (
                    ()=>
                    {
                        return _level.ShadowMapTexture2D = ThreadedShadowsDraw(gameTime, GraphicsDevice, _rasterizerState, backupRasterizerState, _shadowMap);
                    }
                ).Wait();
            }
            
            _level.RenderShadowMap = true;
            if (Settings.BloomLevel > 0 || Settings.IsDepthOfFieldEnabled || Settings.PhoneType == PhoneType.Android)
            {
                // With depth of field, the depth target is bound as a second render target beside
                // the scene target, so one pass fills both.
                if (Settings.IsDepthOfFieldEnabled)
                {
                    GraphicsDevice.SetRenderTargets(_nonBloomSceneTexture, _depthTexture);
                }
                else
                {
                    GraphicsDevice.SetRenderTarget(_nonBloomSceneTexture);    
                }
                GraphicsDevice.Clear(Color.CornflowerBlue);
            }
            Drawings.DrawFloor(gameTime, _level, _cam, AmbientLightPower, _technique, _player);
        }

        /// <summary>
        /// Draws the skybox, light shafts, clouds, water surface, fake shadows, grass, foliage and
        /// 2D particles into whatever target is bound, then resolves post-processing. It assumes
        /// DrawShadows bound the scene target earlier in the frame.
        /// </summary>
        protected void DrawOthers(GameTime gameTime)
        {
            if (_player.DrawSkyboxSector)
            {
                Drawings.DrawSkybox(_cam, _level, GraphicsDevice);
            }

        
            Drawings.DrawFakeLightShafts(gameTime, _level, _cam, _player);
            if (_cloudManager != null)
            {
                _cloudManager.Draw(gameTime);
            }


            if (_level.IsWaterDefined && _player.DrawWaterSector)
            {
                // The water animates from game time in tenths of a second; for example, 5000 ms
                // gives 50.
                float time = (float) gameTime.TotalGameTime.TotalMilliseconds/100.0f;

                _level.Water.DrawWater(time, _cam, _level);
            }

            GraphicsDevice.BlendState = BlendState.Additive;
            if (_fakeShadowSystem != null) _fakeShadowSystem.Draw(_cam, _level, AmbientLightPower, _technique, null);
            if (_grassSystem != null) _grassSystem.Draw(gameTime);
            if (_foliageSystem != null) _foliageSystem.Draw(gameTime, _level);

            // Shield particles are drawn only while the player has a shield and the resurrection
            // effect is inactive. All other systems are always drawn.
            foreach (IParticles2D t in _particleSystems)
            {
                if (t is ShieldParticleSystem)
                {
                    if (_player.HasShield  && !_resParticlesSystem.IsActive)
                    {
                        t.Draw(gameTime);
                    }
                }
                else
                {
                    t.Draw(gameTime);
                }
            }
                
            _particlesManager.Draw();

            
            // Unbinding the scene target lets it be read: FXAA runs on it, and bloom runs on the
            // FXAA result. On Android, FullSceneTexture then points to bloom's final target, or to
            // the FXAA target when bloom is off.
            if (Settings.BloomLevel > 0 || Settings.IsDepthOfFieldEnabled || Settings.PhoneType == PhoneType.Android)
            {
                GraphicsDevice.SetRenderTarget(null);
                _fxaa.Draw(gameTime, _nonBloomSceneTexture);
            
                if (Settings.BloomLevel > 0)
                {
                    _postProcessingShader.Bloom.RenderBloom(_fxaa.RenderTargetFxaa);
                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        _fullSceneTexture = _postProcessingShader.Bloom.FinalRenderTarget;
                    }
                }
                else
                {
                    if (Settings.PhoneType == PhoneType.Android)
                        _fullSceneTexture = _fxaa.RenderTargetFxaa;
                }
                
            }

            // With depth of field, FXAA runs on the scene again, and a disc-blur pass combines
            // that result with the depth target using the stored focal distance and width.
            if (Settings.IsDepthOfFieldEnabled)
            {
                _fxaa.Draw(gameTime, _nonBloomSceneTexture);
                _dofPostProcessor.DOF(_fxaa.RenderTargetFxaa, null, _depthTexture, _cam, DofType.DiscBlur, focalDistance, focalWidth);  
            }
        }

        RenderTarget2D ThreadedShadowsDraw(GameTime gameTime, GraphicsDevice graphicsDevice,
                                           RasterizerState rasterizerState, RasterizerState backupRasterizerState,
                                           RenderTarget2D shadowMap)
        {
            return _shadowThreadedCalls.DrawShadows(gameTime, graphicsDevice, rasterizerState, backupRasterizerState,
                                             shadowMap);
        }

        /// <summary>
        /// Starts cut-scene music once, on the first call, and pauses it when sound is off. After
        /// that, it updates all sounds against the doodads currently drawn, or stops playback while
        /// sound is disabled.
        /// </summary>
        protected void UpdateAudio(GameTime gameTime)
        {
            if (_startPlayingCutSceneAudio)
            {
                if(_level.LevelKind == LevelKind.CutScene && _level.MusicMainTheme != null)
                {
                    MediaPlayer.Play(_level.MusicMainTheme.Music);
                    if (!Settings.IsSoundEnabled)
                    {
                        MediaPlayer.Pause();
                    }
                }
                _startPlayingCutSceneAudio = false;
            }

            if (Settings.IsSoundEnabled)
            {
                List<int> dWithTransparent = Drawings.DoodadsToDrawAllWithTransparent;
                _audioManager.UpdateAll(gameTime, _level, dWithTransparent);
            }
            else
            {
                _audioManager.StopPlaying();
            }


        }


        /// <summary>
        /// Scales the render resolution toward a 29 ms frame. Delta = 0.01 × ratio × (29 − ms) /
        /// 29. At ratio 1.0, a 58 ms frame gives −0.01, so the ratio becomes 0.99; a 20 ms frame
        /// gives about +0.0031; exactly 29 ms changes nothing. It reads _nonBloomSceneTexture, so
        /// it applies only when that target exists.
        /// </summary>
        protected void CalculateDynamicResolution()
        {
            float calculationDelta = 0.01f*Settings.CurrentResolutionScaleRatio*((29f - _drawStopwatch.ElapsedMilliseconds) / 29f);
            if (calculationDelta != 0)
            {
                float oldRatio = Settings.CurrentResolutionScaleRatio;
                Settings.CurrentResolutionScaleRatio += calculationDelta;

                var pp = GraphicsDevice.PresentationParameters;
                int msCount = 0;
                if (!Settings.IsDepthOfFieldEnabled)
                {
                    msCount = pp.MultiSampleCount;
                }

                // The new size is clamped in this order: height at least 300, with width rebuilt
                // from the device aspect; no larger than the device; and height at most 1080,
                // again with width from the aspect. For example, 1280×720 at ratio 0.4 gives
                // 512×288, which becomes 300 high and about 533 wide on a 16:9 device.
                var xNewRes = (int) (Settings.xRenderRes*Settings.CurrentResolutionScaleRatio);
                var yNewRes = (int) (Settings.yRenderRes*Settings.CurrentResolutionScaleRatio);
                float ratio = ((float) Settings.xDeviceRes)/((float) Settings.yDeviceRes);
                if (yNewRes < 300)
                {
                    yNewRes = 300;
                    xNewRes = (int) (yNewRes*ratio);
                }
                if (xNewRes > Settings.xDeviceRes)
                {
                    xNewRes = Settings.xDeviceRes;
                }
                if (yNewRes > Settings.yDeviceRes)
                {
                    yNewRes = Settings.yDeviceRes;
                }
                if (yNewRes > 1080)
                {
                    yNewRes = 1080;
                    xNewRes = (int) (yNewRes*ratio);
                }
                // The targets are rebuilt only when the clamped height differs from the current
                // target's height, and FXAA is resized to match. Otherwise the ratio is put back,
                // so steps too small to change the pixel height do not build up.
                if (_nonBloomSceneTexture.Height != yNewRes)
                {
                    _nonBloomSceneTexture.Dispose();
                    _nonBloomSceneTexture = new RenderTarget2D(GraphicsDevice, xNewRes, yNewRes, false, pp.BackBufferFormat,
                                                               pp.DepthStencilFormat,
                                                               msCount, RenderTargetUsage.DiscardContents);
                    _fxaa.UpdateRenderTargetResolution(xNewRes, yNewRes);
                    // The depth target is recreated at the same size only when it exists, that is,
                    // with depth of field enabled.
                    if (_depthTexture != null)
                    {
                        _depthTexture.Dispose();
                        _depthTexture = new RenderTarget2D(GraphicsDevice, xNewRes, yNewRes, false, SurfaceFormat.Rg32,
                                                           DepthFormat.Depth24Stencil8, msCount, RenderTargetUsage.DiscardContents);
                    }
                }
                else
                {
                    Settings.CurrentResolutionScaleRatio = oldRatio;
                }

            }
        }
    }
}
