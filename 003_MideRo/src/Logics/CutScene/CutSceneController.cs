/*
 * Plays scripted cut scenes for a level through one shared controller. Init resets state and fills
 * a queue of steps for the given level id. Each step pairs a closure over one private action with
 * its kind and, for waits, a time window. Levels 12 to 16 get hard-coded scripts; level 9 queues
 * only its opening and its door moves. Update runs every frame with a time delta: it advances the
 * fade and the letter-by-letter caption, then walks the queue. Untimed steps re-run each frame
 * until they report completion, and the first timed step whose end has not passed stops the walk.
 * Move steps keep cached start-to-target offsets, so Init or Cleanup must reset them between
 * scenes. XML helpers build step actions from named parameters.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MideRo.Audio;
using MideRo.Audio.AudioLevel;
using MideRo.Graphics.ModelBase;
using MideRo.Localization;
using MideRo.Logics.WarpRoom;
using MideRo.Others.Milkshape;
using MideRo.Player;
using MideRo.Screens;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace MideRo.Logics.CutScene
{
    /// <summary>
    /// Holds every piece of cut-scene state for the level being played. It is reached only through
    /// Instance, so the queue, the fade, the caption and the cached move offsets are shared by all
    /// callers. Init or Cleanup must run before a new scene, so that leftovers from the previous
    /// one do not drive the camera or the figures.
    /// </summary>
    public class CutSceneController
    {
        #region Singleton

        /// <summary>
        /// The controller is created on first access to Instance. Lazy&lt;T&gt; in its default mode
        /// runs the factory once, even if threads race for the first access.
        /// </summary>
        private static readonly Lazy<CutSceneController> Lazy =
            new Lazy<CutSceneController>(() => new CutSceneController());

        public static CutSceneController Instance {
            get { return Lazy.Value; }
        }

        #endregion

        /// <summary>
        /// Init sets these scene references. Cleanup leaves them in place, so they still point at
        /// the previous level until the next Init replaces them.
        /// </summary>
        private ContentManager _content;
        private Level _level;
        private Player.Player _player;
        private Graphics.Camera _camera;

        /// <summary>
        /// The second animated figure used by the level 12 and 16 scripts. It is null until
        /// InitFatherDwarf runs and again after Cleanup(true). Every FatherDwarf step dereferences
        /// it, so InitFatherDwarf must run before a script reaches those steps.
        /// </summary>
        public SkinnedModelData FatherDwarf { get; private set; }

        /// <summary>
        /// Set true by InitFatherDwarf and cleared only by Cleanup(true). It reports that the model
        /// is loaded, not whether it is drawn.
        /// </summary>
        public bool IsFatherDwarfActive { get; private set; }

        /// <summary>
        /// Changed by SetFatherDwarfVisibility steps and cleared by Cleanup(true). It is kept apart
        /// from IsFatherDwarfActive, which lets the model stay loaded while hidden between shots.
        /// </summary>
        public bool IsFatherDwarfVisible { get; private set; }

        /// <summary>
        /// Set by BeginScene, and again by Update when it meets a BeginScene entry. EndScene and
        /// Cleanup clear it back to null.
        /// </summary>
        private DateTime? _sceneStarted;
        private DateTime? _sceneEnd;
        /// <summary>
        /// The remaining script. Entries are removed as they finish, so the first entry is always
        /// the earliest step not yet done. Update iterates over a copy because steps remove
        /// entries, their own and others, during the pass.
        /// </summary>
        private List<CutSceneMethodMetadata> _functionQueue;
        /// <summary>
        /// Holds the kind of the last step that reported and whether it finished. Update reads
        /// Item2 after each untimed step to decide whether to remove it. Several steps never assign
        /// it: facing, speech, SayClear, Wait, SetSector, BeginScene, PlaySound, animation loops
        /// and the transparency steps. Those steps inherit the flag of the most recently run
        /// reporting step, so they leave the queue only when that step had finished.
        /// </summary>
        private Tuple<CutSceneMethodsEnum, bool> _currentMethodResult;
        /// <summary>
        /// These offsets are captured on the first frame of a player, father or camera move, as the
        /// current value minus the target. Each frame's step is speed times delta times this
        /// offset, so the pace stays constant instead of slowing near the target. Each is a single
        /// slot, so only one move of each kind can be in flight. The slot is cleared on arrival.
        /// </summary>
        private Vector3? _playerPositionDifference;
        private Vector3? _fatherDwarfPositionDifference;
        private Vector3? _cameraPositionDifference;
        private Vector2? _cameraRotationDifference;
        /// <summary>
        /// The delta passed to the latest Update; every move and scale step multiplies by it. It is
        /// 0 before the first Update and after Cleanup, and then those steps make no progress.
        /// </summary>
        private float _timeDifference;
        /// <summary>
        /// Per-doodad offsets keyed by editor id, so several doodads can move or rotate in the same
        /// frame. An entry is added on a doodad's first frame and removed when that doodad arrives.
        /// </summary>
        private List<Tuple<int, Vector3>> _doodadsPositionDifference;
        private List<Tuple<int, Vector3>> _doodadsRotationDifference;
        /// <summary>
        /// The moment the caption last gained a letter. Null means typing restarts from the first
        /// letter on the next Update.
        /// </summary>
        private DateTime? _lastTextUpdateTime;
        /// <summary>
        /// Fade direction flags read by Update. BlendInScene and BlendOutScene each clear the
        /// other, so at most one fade runs.
        /// </summary>
        private bool _startSceneBlendIn;
        private bool _startSceneBlendOut;
        /// <summary>
        /// While true, Update leaves Transparency at the value ForceTransparency set, which holds
        /// any fade in place.
        /// </summary>
        private bool _forceTransparency;
        /// <summary>
        /// Lets SayClear blank the caption only once per spoken line while it lingers in the queue.
        /// SayClear sets the flag; Say and the length check in Update lower it again.
        /// </summary>
        private bool _sayFlag;

        /// <summary>
        /// The fade value, which Update moves between 0 and 1. BlendInScene starts it at 1 and it
        /// falls; BlendOutScene starts it at 0 and it rises.
        /// </summary>
        public float Transparency { get; private set; }
        /// <summary>
        /// The full line currently being spoken. CurrentTextDisplayed is the prefix of it typed so
        /// far.
        /// </summary>
        public string CurrentText { get; private set; }
        public string CurrentTextDisplayed { get; private set; }
        /// <summary>
        /// Chosen per speaker by PlayerSay, BossSay and FatherDwarfSay before the text is set.
        /// </summary>
        public Color CurrentTextColor { get; private set; }
        /// <summary>
        /// Raised by camera, doodad and scale steps. In this class only Cleanup lowers it again.
        /// </summary>
        public bool ForceUpdateTilesDoodads;
        /// <summary>
        /// Raised by PausePlayerAnimation and lowered by ResumePlayerAnimation and Cleanup.
        /// </summary>
        public bool ForceStopPlayerAnimation;
        private AudioManager _audioManager;

        /// <summary>
        /// Read-only view of _sceneStarted. It is non-null from BeginScene until EndScene or
        /// Cleanup.
        /// </summary>
        public DateTime? SceneStartedTime { get { return _sceneStarted; } }

        /// <summary>
        /// Returns the controller to idle: it drops the queue, the cached offsets, the fades and
        /// the caption. The level, player, camera and content references stay. The father model
        /// stays too, unless removeFatherDwarf is true. _lastSayId is not reset here; Init resets
        /// it.
        /// </summary>
        public void Cleanup(bool removeFatherDwarf)
        {
            // With the queue null, Update cannot run, because it enumerates _functionQueue. Init
            // must build a new queue first.
            _functionQueue = null;
            _currentMethodResult = null;
            _playerPositionDifference = null;
            _fatherDwarfPositionDifference = null;
            _cameraPositionDifference = null;
            _cameraRotationDifference = null;
            _timeDifference = 0;
            _doodadsPositionDifference = null;
            _doodadsRotationDifference = null;
            _lastTextUpdateTime = null;
            _startSceneBlendIn = false;
            _startSceneBlendOut = false;
            _forceTransparency = false;
            _sayFlag = false;
            if (removeFatherDwarf) {
                IsFatherDwarfActive = false;
                IsFatherDwarfVisible = false;
                FatherDwarf = null;
            }

            Transparency = 0;
            CurrentText = null;
            CurrentTextDisplayed = null;
            ForceUpdateTilesDoodads = false;
            ForceStopPlayerAnimation = false;
            _sceneStarted = null;
            _currentAction = 0;
            // With no audio manager, PlaySound steps skip silently.
            _audioManager = null;
        }

        /// <summary>
        /// Loads the second figure from _fatherDwarfModelPath on the given device. It is placed at
        /// (78, 0, -6) with scale 0.02 in the Stand3 animation. IsFatherDwarfVisible is not touched
        /// here; scripts reveal the figure with a SetFatherDwarfVisibility(true) step.
        /// </summary>
        public void InitFatherDwarf(GraphicsDevice device)
        {
            FatherDwarf = new SkinnedModelData {
                Model = new MilkshapeModel(_fatherDwarfModelPath, device, false)
            };
            IsFatherDwarfActive = true;
            FatherDwarf.Position = new Vector3(78, 0, -6);
            FatherDwarf.Scale = 0.02f;
            FatherDwarf.SetAnimation(AnimationKinds.Stand3);
        }

        /// <summary>
        /// Clears old state, stores the scene references and builds the script for levelId. An id
        /// with no block leaves an empty queue, so Update does nothing. Define runs before each
        /// Add, so each entry's SequenceId equals its index. The closures call
        /// LocalizationHelper.GetText and read positions when the step runs, not here.
        /// </summary>
        public void Init(ContentManager content, ScreenManager screenManager, Level level, Player.Player player,
            Graphics.Camera camera, XElement xDocCutScene, int levelId, AudioManager audioManager)
        {
            // The argument false keeps any father model loaded earlier. That matters because
            // InitFatherDwarf may already have run for this scene.
            Cleanup(false);
            _content = content;
            _level = level;
            _player = player;
            _camera = camera;
            _audioManager = audioManager;
            // Seeds a finished result, so the first untimed steps, which never set one themselves
            // (BeginScene, SetSector), are removed on the first pass.
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.Nothing, true);
            _doodadsPositionDifference = new List<Tuple<int, Vector3>>();
            _doodadsRotationDifference = new List<Tuple<int, Vector3>>();
            // Starts below every script id, so the first line, id 0, passes the id >= _lastSayId
            // test.
            _lastSayId = -1;
            _functionQueue = new List<CutSceneMethodMetadata>();

            // The longest script, cutting across sectors 0, 1 and 2. The Wait windows count up
            // from 0 to 180000 ms. Every untimed step between two Waits starts in the same frame
            // and keeps running alongside the others. Unfinished ones stay queued, and Update
            // stops at the next Wait until that window's end passes.
            if (levelId == 12)
            {
                // BeginScene must come first, because it refreshes the time windows of all Wait
                // entries before any of them is checked.
                _functionQueue.Add(Define(() => BeginScene(), CutSceneMethodsEnum.BeginScene));
                _functionQueue.Add(Define(() => SetSector(0), CutSceneMethodsEnum.SetSector));
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                // Set* steps jump at once and report done. Move* steps travel over many frames: at
                // speed s the whole trip takes about 1/s units of delta. For example, the 0.040
                // camera move below needs about 25.
                _functionQueue.Add(Define(() => SetCamera(84.1f, 2.86f, -6.46f, -0.2f, 1.56f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetPlayerPosition(78.9f, 0f, -3.4f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(0,1000)));
                _functionQueue.Add(Define(() => MoveCamera(86.67f, 2.91f, -6.57f, 0.040f, -0.2f, 1.56f), CutSceneMethodsEnum.MoveCamera));
                // Speech ids rise through the script, matching the _lastSayId guard: a later line
                // re-run from the queue is never overwritten by an earlier one still waiting
                // there.
                _functionQueue.Add(Define(() => PlayerSay(0, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoA1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Left), CutSceneMethodsEnum.SetPlayerFacing));
                // Trace: the player starts at z = -3.4, so the cached offset is (0, 0, 7.6). At
                // speed 0.15 each frame steps 1.14 × delta in z. With no x or y difference only z
                // moves, and the walk ends after about 6.7 units of delta.
                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0f, -11f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                // The walk, the caption and the turn above keep running during this window. The
                // script does not continue until 8000 ms after the scene start.
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(1000,8000)));
                // A SayClear before each new line blanks the typed caption. Say then removes any
                // SayClear still queued at or before the current position, so a stale one cannot
                // blank the new line later.
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(1, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoA2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Right), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0f, -3.4f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(8000,15000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(2, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoA3)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Left), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0f, -11f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(15000,22000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(3, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoA4)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Right), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0f, -3.4f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(22000,29000)));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Left), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0f, -6.65f, 0.3f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(29000,32500)));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Ahead), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MoveCamera(80.737f, 1.2f, -6.38f, 1.6f, -0.2f, 1.56f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(4, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoA5)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(32500,34000)));
                _functionQueue.Add(Define(() => SetCamera(83.58f, 2.04f, -6.17f, -0.05f, -1f), CutSceneMethodsEnum.SetCamera));
                // Plays the sound at a fixed point in the world rather than at the listener. It is
                // placed at the same x and z the following doodad move targets.
                _functionQueue.Add(Define(() => PlaySound(SoundActionItem.MTeleport, new Vector3(86.5f, 0, -10.6f)), CutSceneMethodsEnum.PlaySound));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(189, 86.5f, 0f, -10.6f, 0.3f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(34000,37000)));
                // SetDoodad also records the new spot as the doodad's OrgPosition. The
                // MoveDoodadToPosition right after it therefore measures its offset from here.
                _functionQueue.Add(Define(() => SetDoodad(188, 87.57f, 0.3f, -10.8f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(188, 86.87f, 0f, -10.17f, 0.2f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(37000, 41000)));
                _functionQueue.Add(Define(() => SetCamera(86.8f, 1.6f, -9.5f, -0.18f, -0.18f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(41000, 42500)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(5, LocalizationHelper.GetText(LocalizationStrings.IntroBossA1)), CutSceneMethodsEnum.BossSay));
                // Rotation runs over frames like movement: speed 0.9 covers the whole turn in
                // about 1.1 units of delta.
                _functionQueue.Add(Define(() => RotateDoodad(188, 0f, 6.3f, 0, 0.9f), CutSceneMethodsEnum.RotateDoodad));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(42500,43500)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(6, LocalizationHelper.GetText(LocalizationStrings.IntroBossA2)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(43500,48500)));
                _functionQueue.Add(Define(() => SetCamera(86.8f, 1.1f, -9.5f, 0.38f, -0.18f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(7, LocalizationHelper.GetText(LocalizationStrings.IntroBossA3)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(48500,55000)));
                _functionQueue.Add(Define(() => SetCamera(88.86f, 3.7f, -9.38f, -0.5f, 1.5f), CutSceneMethodsEnum.SetCamera));
                // The extra argument sets the y rotation to 5; the x argument 0f sets x rotation
                // to 0, and z keeps its old value.
                _functionQueue.Add(Define(() => SetDoodad(188, 86.87f, 0f, -10.17f, 0f, 5), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(188, 82.83f, 0f, -7.5f, 0.1f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(8, LocalizationHelper.GetText(LocalizationStrings.IntroBossA4)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => MoveCamera(87.3f, 3.2f, -8.38f, 0.15f, -0.2f, 1.5f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(55000, 60000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(9, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoB1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => SetCamera(80.737f, 1.2f, -6.38f, -0.2f, 1.56f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(60000, 62000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(10, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoB2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(62000, 65000)));
                _functionQueue.Add(Define(() => MoveCamera(82.3f, 1.2f, -7.38f, 0.3f, -0.2f, 1.56f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => MovePlayerToPosition(82.83f, 0f, -7.5f, 0.2f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => SetDoodad(188, 85f, 0.3f, -10.8f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(65000, 68000)));
                _functionQueue.Add(Define(() => SetCamera(84.28f, 1.76f, -10.38f, -0.2f, 2.56f), CutSceneMethodsEnum.SetCamera));
                // A SetPlayerPosition in level 12 also drops MovePlayerToPosition entries still
                // queued before the current position. An unfinished walk therefore cannot pull the
                // player back from the new spot.
                _functionQueue.Add(Define(() => SetPlayerPosition(80.9f, 0f, -7.1f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetDoodad(188, 84.3f, 0f, -5.2f, 0, 4.3f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MovePlayerToPosition(81.5f, 0f, -7.1f, 0.2f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(68000, 69000)));
                _functionQueue.Add(Define(() => SetDoodad(190, 83.8f, 1f, -5.2f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(190, 80.83f, 0.5f, -6.9f, 0.45f), CutSceneMethodsEnum.MoveDoodadToPosition));
                // ChangeScale slows as it nears 0.1, because its step is proportional to the
                // remaining difference. It often needs many frames to land within 0.01.
                _functionQueue.Add(Define(() => ChangeScale(190, 0.1f, 0.2f), CutSceneMethodsEnum.ChangeScale));
                _functionQueue.Add(Define(() => MovePlayerToPosition(81.1f, 0f, -6.9f, 0.2f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(69000, 71500)));
                _functionQueue.Add(Define(() => SetDoodad(190, 92f, 1f, -11f), CutSceneMethodsEnum.SetDoodad));
                // The loop starts now, and PausePlayerAnimation further down freezes it once the
                // wait ends. ResumePlayerAnimation much later releases it.
                _functionQueue.Add(Define(() => SetPlayerAnimationLoop(AnimationKinds.Die2), CutSceneMethodsEnum.SetPlayerAnimationLoop));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(71500, 73000)));
                _functionQueue.Add(Define(() => PausePlayerAnimation(), CutSceneMethodsEnum.PausePlayerAnimation));
                _functionQueue.Add(Define(() => SetDoodad(191, 81.3f, 0.7f, -7.46f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(192, 81.3f, 0.85f, -7.56f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(193, 81.3f, 1f, -7.36f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(73000, 74500)));
                _functionQueue.Add(Define(() => SetCamera(75.07f, 2.73f, -6.18f, -0.2f, 1.56f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => MoveCamera(83.3f, 2.73f, -6.18f, 0.4f, -0.25f, 1.56f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(11, LocalizationHelper.GetText(LocalizationStrings.IntroBossB1)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(74500,79000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(12, LocalizationHelper.GetText(LocalizationStrings.IntroBossB2)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(79000,85000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(13, LocalizationHelper.GetText(LocalizationStrings.IntroBossB3)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(85000,90000)));
                // Switching sector changes the player's current sector object. Positions and
                // camera values after this point belong to that sector's area.
                _functionQueue.Add(Define(() => SetSector(1), CutSceneMethodsEnum.SetSector));
                _functionQueue.Add(Define(() => SetPlayerPosition(-0.9f, 0, -2.3f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetCamera(0.95f, 2.44f, -20.93f, -0.256f, -0.895f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetDoodad(188, 2.22f, 0, -25.6f, 0, 1, 0), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(188, 21f, 0, -15.08f, 0.04f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveCamera(0.62f, 2.4f, -28.27f, 0.05f, -0.256f, -1.7f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(90000, 96000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(14, LocalizationHelper.GetText(LocalizationStrings.IntroBossB4)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => SetDoodad(195, 7.86f, 1, -23.57f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(195, 7.66f, 0, -23.57f, 1), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(96000,105000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(15, LocalizationHelper.GetText(LocalizationStrings.IntroBossB5)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => SetDoodad(196, 16, 1, -19.27f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(196, 15.75f, 0, -19.77f, 1), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(105000,108000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => SetDoodad(191, 107.9f, 0.7f, -6.26f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(192, 107.9f, 0.85f, -6.26f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(193, 107.9f, 1f, -6.26f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetPlayerPosition(108.6f, 0f, -6.23f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetSector(2), CutSceneMethodsEnum.SetSector));
                _functionQueue.Add(Define(() => SetCamera(112.85f, 3.6f, -16.34f, -0.3f, 2.36f), CutSceneMethodsEnum.SetCamera));
                // The fourth argument is the custom rotation applied to the figure, in the same
                // units CustomRotation uses.
                _functionQueue.Add(Define(() => SetFatherDwarfPosition(105.72f, 0f, -17.1f, 3.086f), CutSceneMethodsEnum.SetFatherDwarfPosition));
                _functionQueue.Add(Define(() => SetFatherDwarfVisibility(true), CutSceneMethodsEnum.SetFatherDwarfVisibility));
                // Only one father move can run at a time, because its offset is a single slot.
                // Here it runs alongside the camera move and the caption.
                _functionQueue.Add(Define(() => MoveFatherDwarfToPosition(109.1f, 0, -7.4f, 0.1f, AnimationKinds.Walk), CutSceneMethodsEnum.MoveFatherDwarfToPosition));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(16, LocalizationHelper.GetText(LocalizationStrings.IntroFatherA1)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => MoveCamera(114.52f, 4.5f, -6.4f, 0.07f, -0.6f, 1.6f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(108000,111500)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(17, LocalizationHelper.GetText(LocalizationStrings.IntroFatherA2)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(111500,117000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(18, LocalizationHelper.GetText(LocalizationStrings.IntroFatherA3)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(117000,123000)));
                _functionQueue.Add(Define(() => SetPlayerPosition(108.6f, 0f, -6.23f), CutSceneMethodsEnum.SetPlayerPosition));
                // Resumes the animation frozen by PausePlayerAnimation, now that the player has
                // been moved to the new spot.
                _functionQueue.Add(Define(() => ResumePlayerAnimation(), CutSceneMethodsEnum.ResumePlayerAnimation));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(192, 107.9f, 10f, -6.26f, 0.4f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(191, 102.6f, 13.12f, -18f, 0.4f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(193, 123.7f, 15f, -11.2f, 0.4f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(19, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoC1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(123000,128000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(20, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoC2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(128000,131000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(21, LocalizationHelper.GetText(LocalizationStrings.IntroFatherB1)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(131000,138000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(22, LocalizationHelper.GetText(LocalizationStrings.IntroFatherB2)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(138000,144000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(23, LocalizationHelper.GetText(LocalizationStrings.IntroFatherB3)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(144000,149000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => SetDoodad(188, 92f, 0, -10f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Left), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => SetPlayerPosition(2.56f, 0.1f, -24.6f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetFatherDwarfPosition(2.56f, 0.1f, -27.6f), CutSceneMethodsEnum.SetFatherDwarfPosition));
                // Back to sector 1 for the closing shot. Both figures were placed first, so they
                // are already in position when the camera cuts there.
                _functionQueue.Add(Define(() => SetSector(1), CutSceneMethodsEnum.SetSector));
                _functionQueue.Add(Define(() => SetCamera(-0.9f, 1.37f, -26.3f, 0.0f, 4.75f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => MoveCamera(3.28f, 3.8f, -29.72f, 0.1f, -0.265f, 2.2f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => FatherDwarfSay(24, LocalizationHelper.GetText(LocalizationStrings.IntroFatherB4)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(149000,154000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(25, LocalizationHelper.GetText(LocalizationStrings.IntroFatherB5)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(154000,160000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(26, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoD1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(160000,166000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => PlayerSay(27, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoD2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(166000,171000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(28, LocalizationHelper.GetText(LocalizationStrings.IntroFatherC1)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(171000,176000)));
                _functionQueue.Add(Define(() => MovePlayerToPosition(18.36f, 0f, -17.15f, 0.05f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.AheadRight), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => PlayerSay(29, LocalizationHelper.GetText(LocalizationStrings.IntroLanrevoE1)), CutSceneMethodsEnum.PlayerSay));
                // The fade-out starts before the last wait. It then has 4000 ms to run before
                // EndScene hands control back.
                _functionQueue.Add(Define(() => BlendOutScene(), CutSceneMethodsEnum.BlendOutScene));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(176000,180000)));
                _functionQueue.Add(Define(() => EndScene(), CutSceneMethodsEnum.EndScene));
            }

            // The first shot ends with a fade-out. The sector change and camera cut then happen
            // while the transparency is forced to 1, and the second shot fades back in.
            if (levelId == 13)
            {
                _functionQueue.Add(Define(() => BeginScene(), CutSceneMethodsEnum.BeginScene));
                _functionQueue.Add(Define(() => SetSector(0), CutSceneMethodsEnum.SetSector));
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                _functionQueue.Add(Define(() => SetPlayerAnimationLoop(AnimationKinds.Run), CutSceneMethodsEnum.SetPlayerAnimationLoop));
                _functionQueue.Add(Define(() => SetPlayerPosition(21f, 0, -37f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetCamera(27.62f, 8.6f, -20.7f, -0.6f, -0.47f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(0,1000)));
                _functionQueue.Add(Define(() => MovePlayerToPosition(28.6f, 0, -35.8f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => MoveCamera(27.77f, 1.1f, -32.8f, 0.1f, -0.2f, -0.11f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(1000,9000)));
                _functionQueue.Add(Define(() => MoveCamera(22.7f, 1.2f, -37f, 0.1f, -0.04f, -2.15f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => PlayerSay(0, LocalizationHelper.GetText(LocalizationStrings.Cutscene1LanrevoA1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(9000, 10000)));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.AheadRight), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(36.2f, 0, -24.7f, 0.09f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(10000,19000)));
                _functionQueue.Add(Define(() => BlendOutScene(), CutSceneMethodsEnum.BlendOutScene));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(19000,23000)));
                _functionQueue.Add(Define(() => SetSector(1), CutSceneMethodsEnum.SetSector));
                // Holding the value at 1 keeps Update from changing it while the camera is reset.
                // BlendInScene below sets its flag, but the fade only starts once
                // StopForceTransparency lifts the hold.
                _functionQueue.Add(Define(() => ForceTransparency(1), CutSceneMethodsEnum.ForceTransparency));
                _functionQueue.Add(Define(() => SetCamera(89.4f, 1.04f, -10.74f, -0.055f, 1.055f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(23000,25000)));
                _functionQueue.Add(Define(() => SetPlayerPosition(83.9f, 0, -15.826f), CutSceneMethodsEnum.SetPlayerPosition));
                // From the next Update the blend-in flag, still set, lowers Transparency from 1
                // toward 0.
                _functionQueue.Add(Define(() => StopForceTransparency(), CutSceneMethodsEnum.StopForceTransparency));
                _functionQueue.Add(Define(() => PlayerSay(1, LocalizationHelper.GetText(LocalizationStrings.Cutscene1LanrevoA2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => MoveCamera(89.27f, 1.046f, -10.4f, 0.1f, -0.02f, -0.67f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => MovePlayerToPosition(92.37f, 0, -15.652f, 0.09f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(25000,33000)));
                _functionQueue.Add(Define(() => PlayerSay(2, LocalizationHelper.GetText(LocalizationStrings.Cutscene1LanrevoA3)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(33000,39500)));
                // The player's position is read when this step runs. The sound therefore plays
                // where the player ends up after the walk above, not at the start.
                _functionQueue.Add(Define(() => PlaySound(SoundActionItem.MTeleport, _player.Position), CutSceneMethodsEnum.PlaySound));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(39500, 40500)));
                _functionQueue.Add(Define(() => EndScene(), CutSceneMethodsEnum.EndScene));
            }

            // A short script: the player walks in while the camera eases closer, three lines play,
            // and the shot cuts to a boss line and a final reply.
            if (levelId == 14)
            {
                _functionQueue.Add(Define(() => BeginScene(), CutSceneMethodsEnum.BeginScene));
                // The sound is queued before the fade and the player placement, so it plays on the
                // scene's first pass at the point where the player appears.
                _functionQueue.Add(Define(() => PlaySound(SoundActionItem.MTeleport, new Vector3(9.38f, 0.6f, -16.75f)), CutSceneMethodsEnum.PlaySound));
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                _functionQueue.Add(Define(() => SetCamera(18.28f, 3.1f, -16.04f, -0.29f, 1.45f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetPlayerPosition(9.38f, 0.6f, -16.75f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => MovePlayerToPosition(12.05f, 0, -16.67f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                // With no rotation arguments the camera keeps its angle and only moves its
                // position.
                _functionQueue.Add(Define(() => MoveCamera(15.47f, 1.76f, -16.52f, 0.15f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(0, 5000)));
                _functionQueue.Add(Define(() => PlayerSay(0, LocalizationHelper.GetText(LocalizationStrings.Cutscene2LanrevoA1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(5000,7000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(143, 11.7f, -3f, -16f, 0.3f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => PlayerSay(1, LocalizationHelper.GetText(LocalizationStrings.Cutscene2LanrevoA2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => MoveCamera(16.52f, 1.68f, -16.85f, 0.15f, 0.07f, -0.4f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(7000,9500)));
                _functionQueue.Add(Define(() => PlayerSay(2, LocalizationHelper.GetText(LocalizationStrings.Cutscene2LanrevoA3)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(9500,13000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => SetDoodad(143, 40, -4f, 0), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetCamera(24.2f, 2f, -21.2f, -0.12f, 1.8f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.AheadLeft), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(15.6f, 0, -20.1f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => SetDoodad(16, 17f, -2.3f, -15.1f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(16, 17f, 2f, -15.1f, 0.2f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(13000,15000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => BossSay(3, LocalizationHelper.GetText(LocalizationStrings.Cutscene2BossA1)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(15000,17000)));
                _functionQueue.Add(Define(() => PlayerSay(4, LocalizationHelper.GetText(LocalizationStrings.Cutscene2LanrevoB1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => SetCamera(16.47f, 1.1f, -20.23f, -0.22f, 1.8f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(17000,19000)));
                _functionQueue.Add(Define(() => EndScene(), CutSceneMethodsEnum.EndScene));
            }

            // This scene is built mostly from instant doodad placements and timed moves of several
            // doodads. It ends with a fade-out.
            if (levelId == 15)
            {
                _functionQueue.Add(Define(() => BeginScene(), CutSceneMethodsEnum.BeginScene));
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                _functionQueue.Add(Define(() => SetCamera(17.11f, 3.37f, -14.66f, 0.065f, -1.61f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => BossSay(0, LocalizationHelper.GetText(LocalizationStrings.Cutscene3BossA1)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(0, 4000)));
                _functionQueue.Add(Define(() => SetDoodad(158, 0, -20f, 0f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(159, 18.22f, 2.5f, -14.6f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(160, 18.2f, 3.5f, -15.06f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(161, 18.2f, 3.5f, -14.1f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => BossSay(1, LocalizationHelper.GetText(LocalizationStrings.Cutscene3BossA2)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(4000, 7000)));
                _functionQueue.Add(Define(() => SetCamera(12.3f, 1.78f, -19.7f, -0.06f, -2.45f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetPlayerPosition(12.86f, 0, -9.87f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Left), CutSceneMethodsEnum.SetPlayerFacing));
                // AnimationKinds.Run is used instead of Walk; the pace comes only from the speed
                // argument.
                _functionQueue.Add(Define(() => MovePlayerToPosition(13, 0, -15.6f, 0.2f, AnimationKinds.Run), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => SetDoodad(160, 0, -20f, 0f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(161, 0, -20f, 0f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(162, 17.22f, 2.5f, -14.6f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(7000,8000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(162, 12.86f, 0f, -9.87f, 0.3f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(8000,12000)));
                _functionQueue.Add(Define(() => SetDoodad(163, 17.22f, 2.5f, -14.6f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(25, 0, -20f, 0f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => SetDoodad(26, 0, -20f, 0f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MoveCamera(13.3f, 1.48f, -20.42f, 0.15f, -0.025f, -1.924f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => MovePlayerToPosition(15.75f, 0, -21.53f, 0.2f, AnimationKinds.Run), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(12000,16000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(58, 26, -5f, -18.5f, 0.5f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(51, 20.5f, -5f, -9f, 0.5f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(163, 15.75f, 0, -21.53f, 0.3f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Ahead), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => MovePlayerToPosition(24.07f, 0, -21.8f, 0.1f, AnimationKinds.Run), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(16000,18000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(41, 26f, -5, -13.5f, 0.5f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(55, 20.5f, -5f, -18f, 0.5f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(18000,21000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(40, 26f, -5f, -18f, 0.5f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(57, 25f, -5f, -15f, 0.5f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(21000,24000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(46, 23f, 1f, -10.2f, 0.75f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => BlendOutScene(), CutSceneMethodsEnum.BlendOutScene));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(24000,26000)));
                _functionQueue.Add(Define(() => EndScene(), CutSceneMethodsEnum.EndScene));
            }

            // The achievement call runs at once during Init. It is not a queued step, so it does
            // not wait for the scene to start.
            if (levelId == 16)
            {
                // This call reaches PhoneAchievements directly from Init, before any step has run.
                Phone.PhoneAchievements.Instance.UnlockAchievement("YOUR_ACHIEVEMENT_ID");
                _functionQueue.Add(Define(() => BeginScene(), CutSceneMethodsEnum.BeginScene));
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                _functionQueue.Add(Define(() => SetCamera(133, 2.3f, -11.4f, -0.35f, -1.535f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetPlayerPosition(137.5f, 0f , -17.2f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Right), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => SetDoodad(188, 137.5f, 0, -6.2f), CutSceneMethodsEnum.SetDoodad));
                _functionQueue.Add(Define(() => MovePlayerToPosition(137.5f, 0, -14.2f, 0.2f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(188, 137.5f, 0, -9f, 0.2f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(0,200)));
                _functionQueue.Add(Define(() => BossSay(0, LocalizationHelper.GetText(LocalizationStrings.OutroBossA1)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(200,4800)));
                _functionQueue.Add(Define(() => BossSay(1, LocalizationHelper.GetText(LocalizationStrings.OutroBossA2)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(189, 138.2f, -0.2f, -8.3f, 0.3f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(4800, 10000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(188, 137.5f, 0, -7.5f, 0.25f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(10000,13000)));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(189, 137.5f, -2.5f, -7.5f, 0.25f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(13000, 16000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => MovePlayerToPosition(137.5f, 0, -11.7f, 0.35f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(16000, 19000)));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Ahead), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => PlayerSay(2, LocalizationHelper.GetText(LocalizationStrings.OutroLanrevoA1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(19000,23000)));
                _functionQueue.Add(Define(() => BlendOutScene(), CutSceneMethodsEnum.BlendOutScene));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(23000, 25000)));
                //new scene   
                _functionQueue.Add(Define(() => BlendInScene(), CutSceneMethodsEnum.BlendInScene));
                _functionQueue.Add(Define(() => SetCamera(76.3f, 2.86f, -6.46f, -0.2f, 1.56f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => SetPlayerPosition(78.9f, 0, -5.6f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Left), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => SetFatherDwarfPosition(79.5f, 0, -7.6f, 3), CutSceneMethodsEnum.SetFatherDwarfPosition));
                _functionQueue.Add(Define(() => SetFatherDwarfVisibility(true), CutSceneMethodsEnum.SetFatherDwarfVisibility));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(25000, 26000)));
                _functionQueue.Add(Define(() => MoveCamera(86.67f, 2.91f, -6.57f, 0.06f, -0.2f, 1.56f), CutSceneMethodsEnum.MoveCamera));
                _functionQueue.Add(Define(() => PlayerSay(3, LocalizationHelper.GetText(LocalizationStrings.OutroLanrevoB1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(26000, 32000)));
                _functionQueue.Add(Define(() => PlayerSay(4, LocalizationHelper.GetText(LocalizationStrings.OutroLanrevoB2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(32000,38000)));
                _functionQueue.Add(Define(() => SayClear(), CutSceneMethodsEnum.SayClear));
                _functionQueue.Add(Define(() => FatherDwarfSay(5, LocalizationHelper.GetText(LocalizationStrings.OutroFatherA1)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(38000,42000)));
                _functionQueue.Add(Define(() => FatherDwarfSay(6, LocalizationHelper.GetText(LocalizationStrings.OutroFatherA2)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(42000,45000)));
                _functionQueue.Add(Define(() => PlayerSay(7, LocalizationHelper.GetText(LocalizationStrings.OutroLanrevoC1)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(45000,48000)));
                _functionQueue.Add(Define(() => PlayerSay(8, LocalizationHelper.GetText(LocalizationStrings.OutroLanrevoC2)), CutSceneMethodsEnum.PlayerSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(48000,53000)));
                _functionQueue.Add(Define(() => FatherDwarfSay(9, LocalizationHelper.GetText(LocalizationStrings.OutroFatherB1)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(53000,59000)));
                _functionQueue.Add(Define(() => FatherDwarfSay(10, LocalizationHelper.GetText(LocalizationStrings.OutroFatherB2)), CutSceneMethodsEnum.FatherDwarfSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(59000,64000)));
                _functionQueue.Add(Define(() => PlayerSay(11, LocalizationHelper.GetText(LocalizationStrings.OutroLanrevoD1)), CutSceneMethodsEnum.PlayerSay));
                // Turns the father to face ahead before his walk starts.
                _functionQueue.Add(Define(() => SetFatherDwarfFacing(PlayerFacing.Ahead), CutSceneMethodsEnum.SetFatherDwarfPosition));
                _functionQueue.Add(Define(() => MoveFatherDwarfToPosition(85, 0, -7.6f, 0.1f, AnimationKinds.Walk), CutSceneMethodsEnum.MoveFatherDwarfToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(64000, 66000)));
                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0, -11f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(66000,74000)));
                _functionQueue.Add(Define(() => BlendOutScene(), CutSceneMethodsEnum.BlendOutScene));
                _functionQueue.Add(Define(() => SetPlayerFacing(PlayerFacing.Right), CutSceneMethodsEnum.SetPlayerFacing));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(74000, 75000)));
                // Hides the figure while the fade-out from 74000 ms covers the cut. The model
                // stays loaded.
                _functionQueue.Add(Define(() => SetFatherDwarfVisibility(false), CutSceneMethodsEnum.SetFatherDwarfVisibility));

                _functionQueue.Add(Define(() => MovePlayerToPosition(78.9f, 0, -3.4f, 0.15f, AnimationKinds.Walk), CutSceneMethodsEnum.MovePlayerToPosition));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(75000, 79000)));
                //new scene
                _functionQueue.Add(Define(() => SetCamera(165, 4.1f, -9f, -1.45f, -1.58f), CutSceneMethodsEnum.SetCamera));
                _functionQueue.Add(Define(() => BossSay(12, LocalizationHelper.GetText(LocalizationStrings.OutroBossB1)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(79000,86000)));
                _functionQueue.Add(Define(() => SetPlayerPosition(160, 0, -9f), CutSceneMethodsEnum.SetPlayerPosition));
                _functionQueue.Add(Define(() => BossSay(13, LocalizationHelper.GetText(LocalizationStrings.OutroBossB2)), CutSceneMethodsEnum.BossSay));
                _functionQueue.Add(Define(() => MoveCamera(165, 3.1f, -9f, 0.04f), CutSceneMethodsEnum.MoveCamera));
                // These four moves run in the same frames, each with its own offset in
                // _doodadsPositionDifference. At speed 0.1 each needs about 10 units of delta.
                _functionQueue.Add(Define(() => MoveDoodadToPosition(392, 171, 0, -2f, 0.1f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(393, 171, 0, -16f, 0.1f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(394, 159, 0, -16f, 0.1f), CutSceneMethodsEnum.MoveDoodadToPosition));
                _functionQueue.Add(Define(() => MoveDoodadToPosition(395, 159, 0, -2f, 0.1f), CutSceneMethodsEnum.MoveDoodadToPosition));

                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(86000,91000)));
                _functionQueue.Add(Define(() => BlendOutScene(), CutSceneMethodsEnum.BlendOutScene));
                _functionQueue.Add(Define(() => Wait(), CutSceneMethodsEnum.Wait, new CutSceneTimes(91000, 95000)));
                _functionQueue.Add(Define(() => EndScene(), CutSceneMethodsEnum.EndScene));
            }

            // Level 9 queues only BeginScene and door moves. The passage permissions are granted
            // at once during Init, not as steps.
            if (levelId == 9)
            {
                _functionQueue.Add(Define(() => BeginScene(), CutSceneMethodsEnum.BeginScene));
                // When the bonus is enabled, two doodads move and both passages are allowed.
                // Otherwise only doodad 80 moves and only the boss passage is allowed.
                if(WarpRoomController.Instance.IsBonusEnabled)
                {
                    _functionQueue.Add(Define(() => MoveDoodadToPosition(80, 20.5f, -3.1f, -5f, 0.2f), CutSceneMethodsEnum.MoveDoodadToPosition));
                    _functionQueue.Add(Define(() => MoveDoodadToPosition(79, 22.3f, -3.1f, -12.45f, 0.2f), CutSceneMethodsEnum.MoveDoodadToPosition));
                    WarpRoomController.Instance.AllowStandingOnBossPassage();
                    WarpRoomController.Instance.AllowStandingOnBonusPassage();
                }
                else
                {
                    _functionQueue.Add(Define(() => MoveDoodadToPosition(80, 20.5f, -3.1f, -5f, 0.2f), CutSceneMethodsEnum.MoveDoodadToPosition));
                    WarpRoomController.Instance.AllowStandingOnBossPassage();
                }
            }
        }

        /// <summary>
        /// Lifts the hold, so the next Update resumes whichever fade flag is still set.
        /// </summary>
        private void StopForceTransparency()
        {
            _forceTransparency = false;
        }

        /// <summary>
        /// Pins Transparency to a fixed value and stops Update from moving it until
        /// StopForceTransparency runs. It does not report a result, so its removal depends on the
        /// previous step's flag.
        /// </summary>
        private void ForceTransparency(float transparency)
        {
            _forceTransparency = true;
            Transparency = transparency;
        }

        /// <summary>
        /// Starts the fade from 0. Update raises it by 0.2 × delta per frame, so it reaches 1 after
        /// 5 units of delta. Any running fade-in is cancelled.
        /// </summary>
        private void BlendOutScene()
        {
            Transparency = 0;
            _startSceneBlendOut = true;
            if (_startSceneBlendIn)
                _startSceneBlendIn = false;
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.BlendOutScene, true);
        }

        /// <summary>
        /// Starts the fade at 1. Update lowers it by 0.2 × delta per frame until it reaches 0; at a
        /// delta of 0.05 per frame that takes 100 frames. Any running fade-out is cancelled.
        /// </summary>
        private void BlendInScene()
        {
            Transparency = 1;
            _startSceneBlendIn = true;
            if (_startSceneBlendOut)
                _startSceneBlendOut = false;
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.BlendInScene, true);
        }

        /// <summary>
        /// The id of the newest line shown. Say steps with a lower id are ignored, so a line still
        /// queued from earlier cannot replace a later one. An equal id is allowed, because a queued
        /// line may run again on later frames.
        /// </summary>
        private int _lastSayId = -1;

        /// <summary>
        /// White caption for the player. The id guard applies before Say replaces the text.
        /// </summary>
        private void PlayerSay(int id, string text)
        {
            if (id >= _lastSayId)
            {
                CurrentTextColor = FontColors.White;
                Say(text);
                _lastSayId = id;
            }
        }

        /// <summary>
        /// Same guard as PlayerSay, with a red caption.
        /// </summary>
        private void BossSay(int id, string text)
        {
            if (id >= _lastSayId)
            {
                CurrentTextColor = FontColors.Red;
                Say(text);
                _lastSayId = id;
            }
        }

        /// <summary>
        /// Same guard as PlayerSay, with a gray caption.
        /// </summary>
        private void FatherDwarfSay(int id, string text)
        {
            if (id >= _lastSayId)
            {
                CurrentTextColor = FontColors.Gray;
                Say(text);
                _lastSayId = id;
            }
        }

        /// <summary>
        /// Removes every MoveCamera entry among the first _currentAction entries of the queue.
        /// Called by SetCamera, so an unfinished earlier move cannot drag the camera away from the
        /// cut. Entries at or after the current position are kept, so the moves that follow the cut
        /// still run.
        /// </summary>
        private void ClearPendingMoveCameras()
        {
            var counter = 0;
            var cutScenes = new List<CutSceneMethodMetadata>();
            foreach (var cutScene in _functionQueue)
            {
                // The counter is the entry's index in the live queue, while _currentAction counts
                // entries handled this pass. The two can differ once entries have been removed
                // earlier in the same pass.
                if (cutScene.CutSceneMethos == CutSceneMethodsEnum.MoveCamera && counter < _currentAction)
                    cutScenes.Add(cutScene);
                counter++;
            }

            if (cutScenes.Any())
            {
                foreach (var cutScene in cutScenes)
                {
                    _functionQueue.Remove(cutScene);
                }
            }
        }

        /// <summary>
        /// Replaces the spoken line. Update then types it out from the start, because
        /// CurrentTextDisplayed no longer matches it. SayClear entries at or before the current
        /// position are removed, so stale ones left in the queue cannot blank the new line.
        /// _sayFlag is lowered, which lets the next SayClear act.
        /// </summary>
        private void Say(string text)
        {
            CurrentText = text;
            int counter = 0;
            var cutScenes = new List<CutSceneMethodMetadata>();
            foreach (var cutScene in _functionQueue)
            {
                // The test is <=, so, unlike the camera and player clean-ups, it also removes a
                // SayClear sitting exactly at the current position.
                if (cutScene.CutSceneMethos == CutSceneMethodsEnum.SayClear && counter <= _currentAction)
                    cutScenes.Add(cutScene);
                counter++;
            }

            if (cutScenes.Any())
            {
                foreach (var cutScene in cutScenes)
                {
                    _functionQueue.Remove(cutScene);

                }
            }
            _sayFlag = false;
        }

        /// <summary>
        /// Blanks the typed caption but keeps CurrentText, and nulls the letter timer. If
        /// CurrentText is still set, Update then retypes it from the first letter. The flag makes
        /// the blanking happen once, even when this step re-runs each frame while it waits in the
        /// queue.
        /// </summary>
        private void SayClear()
        {
            if (_sayFlag == false)
            {
                CurrentTextDisplayed = string.Empty;
                _lastTextUpdateTime = null;
                _sayFlag = true;
            }
        }

        /// <summary>
        /// Turns a doodad toward a target rotation over many frames, one axis at a time; a null
        /// axis is left alone. First throws InvalidOperationException when no doodad has this
        /// editor id. The doodad is marked rotatable on each call.
        /// </summary>
        private void RotateDoodad(int id, float? x, float? y, float? z, float speed)
        {
            var result = false;
            ForceUpdateTilesDoodads = true;
            var orgRot = new Vector3(x ?? 0, y ?? 0, z ?? 0);
            var doodad = _level.Doodads.First(d => d.EditorId == id);
            doodad.IsRotable = true;
                   
            // The offset is cached once per doodad, on its first frame. Later frames keep the same
            // step size, just as moves do.
            if (_doodadsRotationDifference.All(d => d.Item1 != id))
            {
                _doodadsRotationDifference.Add(new Tuple<int, Vector3>(id, doodad.Rotation - orgRot));
            }

            // With speed 0.9 and an offset of 6.3 on y, each frame turns 5.67 × delta radians in
            // y.
            var rotationDifference = speed * _timeDifference * _doodadsRotationDifference.Find(d => d.Item1 == id).Item2;
            if (x != null && doodad.Rotation.X != x)
            {
                // Snaps once the axis is within two steps of the target. Without the snap a fixed
                // step could jump past the target and swing back and forth around it. After the
                // snap the axis equals the target, so neither branch below changes it.
                if (Math.Abs(doodad.Rotation.X - (float)x) < 2 * Math.Abs(rotationDifference.X))
                {
                    doodad.Rotation.X = (float)x;
                }
                if (doodad.Rotation.X < x)
                {
                    doodad.Rotation.X += Math.Abs(rotationDifference.X);
                }
                else if (doodad.Rotation.X > x)
                {
                    doodad.Rotation.X -= Math.Abs(rotationDifference.X);
                }
            }
            if (y != null && doodad.Rotation.Y != y)
            {
                if (Math.Abs(doodad.Rotation.Y - (float)y) < 2 * Math.Abs(rotationDifference.Y))
                {
                    doodad.Rotation.Y = (float)y;
                }
                if (doodad.Rotation.Y < y)
                {
                    doodad.Rotation.Y += Math.Abs(rotationDifference.Y);
                }
                else if (doodad.Rotation.Y > y)
                {
                    doodad.Rotation.Y -= Math.Abs(rotationDifference.Y);
                }
            }
            if (z != null && doodad.Rotation.Z != z)
            {
                if (Math.Abs(doodad.Rotation.Z - (float)z) < 2 * Math.Abs(rotationDifference.Z))
                {
                    doodad.Rotation.Z = (float)z;
                }
                if (doodad.Rotation.Z < z)
                {
                    doodad.Rotation.Z += Math.Abs(rotationDifference.Z);
                }
                else if (doodad.Rotation.Z > z)
                {
                    doodad.Rotation.Z -= Math.Abs(rotationDifference.Z);
                }
            }

            doodad.UpdateScaleWorldMatrix();
            // Completion compares against orgRot, which uses 0 for a null axis. Such an axis
            // counts as done only when its current value is within tolerance of 0.
            if (Vector3.Distance(doodad.Rotation, orgRot) <= 0.01f)
            {
                result = true;
                _doodadsRotationDifference.RemoveAll(d => d.Item1 == id);
            }
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.RotateDoodad, result);
        }

        /// <summary>
        /// Scales a doodad toward a target size. The step is recomputed each frame from the
        /// remaining gap, so it is not cached like the moves. Each frame removes speed × delta of
        /// the gap. With speed 0.2 and a delta of 1, a gap of 0.9 shrinks by a factor of 0.8 per
        /// frame and drops below 0.01 after about 21 frames. When speed × delta exceeds 0.5 it
        /// snaps at once.
        /// </summary>
        private void ChangeScale(int id, float scale, float speed)
        {
            var result = false;
            ForceUpdateTilesDoodads = true;
            // First throws InvalidOperationException if the id is missing; SetDoodad, by contrast,
            // only logs.
            var doodad = _level.Doodads.First(d => d.EditorId == id);
            var scaleDifference = speed * _timeDifference * (doodad.Scale - scale);
            if (doodad.Scale != scale)
            {
                if (Math.Abs(doodad.Scale - scale) < 2 * Math.Abs(scaleDifference))
                {
                    doodad.Scale = scale;
                }
                if (doodad.Scale < scale)
                {
                    doodad.Scale += Math.Abs(scaleDifference);
                }
                else if (doodad.Scale > scale)
                {
                    doodad.Scale -= Math.Abs(scaleDifference);
                }
            }
            doodad.UpdateScaleWorldMatrix();
            if (Math.Abs(doodad.Scale - scale) <= 0.01f)
            {
                result = true;
            }
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.ChangeScale, result);
        }

        /// <summary>
        /// Moves a doodad toward a target position over many frames. Each call marks it moved,
        /// active and movable, and requests a tile and doodad refresh. It works like
        /// MovePlayerToPosition, but keeps its offset per editor id, so several doodads can travel
        /// at once.
        /// </summary>
        private void MoveDoodadToPosition(int id, float x, float y, float z, float speed)
        {
            var result = false;
            ForceUpdateTilesDoodads = true;
            var orgPos = new Vector3(x, y, z);
            var doodad = _level.Doodads.First(d => d.EditorId == id);
            doodad.IsMovedInCutScene = true;
            doodad.IsActive = true;
            doodad.IsMovable = true;

            #region Calc difference
            if (_doodadsPositionDifference.All(d => d.Item1 != id))
            {
                _doodadsPositionDifference.Add(new Tuple<int, Vector3>(id, doodad.Position - orgPos));
            }

            // Trace: doodad 162 moving to (12.86, 0, -9.87) at speed 0.3 from (17.22, 2.5, -14.6)
            // caches the offset (4.36, 2.5, -4.73). Each frame then steps (1.308, 0.75, 1.419) ×
            // delta toward the target.
            var positionDifference = speed * _timeDifference * _doodadsPositionDifference.Find(d=>d.Item1 == id).Item2;
            #endregion Calc difference

            #region Calc position
            if (doodad.Position.X != x)
            {
                // Snaps once the axis is within two steps of the target, so a fixed step cannot
                // overshoot and oscillate. After the snap the axis equals the target, so neither
                // branch below changes it.
                if (Math.Abs(doodad.Position.X - x) < 2 * Math.Abs(positionDifference.X))
                {
                    doodad.Position.X = x;
                }
                if (doodad.Position.X < x)
                {
                    doodad.Position.X += Math.Abs(positionDifference.X);
                }
                else if (doodad.Position.X > x)
                {
                    doodad.Position.X -= Math.Abs(positionDifference.X);
                }
            }
            if (doodad.Position.Y != y)
            {
                if (Math.Abs(doodad.Position.Y - y) < 2 * Math.Abs(positionDifference.Y))
                {
                    doodad.Position.Y = y;
                }
                if (doodad.Position.Y < y)
                {
                    doodad.Position.Y += Math.Abs(positionDifference.Y);
                }
                else if (doodad.Position.Y > y)
                {
                    doodad.Position.Y -= Math.Abs(positionDifference.Y);
                }
            }
            if (doodad.Position.Z != z)
            {
                if (Math.Abs(doodad.Position.Z - z) < 2 * Math.Abs(positionDifference.Z))
                {
                    doodad.Position.Z = z;
                }
                if (doodad.Position.Z < z)
                {
                    doodad.Position.Z += Math.Abs(positionDifference.Z);
                }
                else if (doodad.Position.Z > z)
                {
                    doodad.Position.Z -= Math.Abs(positionDifference.Z);
                }
            }

            #endregion Calc position

            doodad.UpdateScaleWorldMatrix();
            // Arrival means within 0.01 in straight-line distance. Only then is the cached offset
            // dropped, so the next move of this doodad measures a fresh one.
            if (Vector3.Distance(doodad.Position, orgPos) <= 0.01f)
            {
                result = true;
                _doodadsPositionDifference.RemoveAll(d => d.Item1 == id);
            }
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.MoveDoodadToPosition, result);
        }

        /// <summary>
        /// Walks the player toward a point at a constant pace. The given animation is set again on
        /// every frame until arrival, and then it switches to StandCombined. Only one walk can be
        /// in flight, because the offset lives in the single _playerPositionDifference slot.
        /// </summary>
        private void MovePlayerToPosition(float x, float y, float z, float speed, AnimationKinds animationKind)
        {
            SetPlayerAnimationLoop(animationKind);
            var result = false;
            var orgPos = new Vector3(x, y, z);
            if (_playerPositionDifference == null)
            {
                // Captured only on the first frame. A walk interrupted before arrival leaves this
                // slot filled, and the next walk would reuse the old offset; SetPlayerPosition in
                // level 12 and Cleanup guard against that.
                _playerPositionDifference = _player.Position - orgPos;
            }

            // The cast is valid because the slot was filled just above. The step is proportional
            // to the whole trip, so speed 0.2 covers the path in 5 units of delta, whatever its
            // length.
            var positionDifference = speed * _timeDifference * (Vector3)_playerPositionDifference;
            if (_player.Position.X != x)
            {
                if (Math.Abs(_player.Position.X - x) < 2 * Math.Abs(positionDifference.X))
                {
                    _player.Position.X = x;
                }
                if (_player.Position.X < x)
                {
                    _player.Position.X += Math.Abs(positionDifference.X);
                }
                else if (_player.Position.X > x)
                {
                    _player.Position.X -= Math.Abs(positionDifference.X);
                }
            }
            if (_player.Position.Y != y)
            {
                if (Math.Abs(_player.Position.Y - y) < 2 * Math.Abs(positionDifference.Y))
                {
                    _player.Position.Y = y;
                }
                if (_player.Position.Y < y)
                {
                    _player.Position.Y += Math.Abs(positionDifference.Y);
                }
                else if (_player.Position.Y > y)
                {
                    _player.Position.Y -= Math.Abs(positionDifference.Y);
                }
            }
            if (_player.Position.Z != z)
            {
                if (Math.Abs(_player.Position.Z - z) < 2 * Math.Abs(positionDifference.Z))
                {
                    _player.Position.Z = z;
                }
                if (_player.Position.Z < z)
                {
                    _player.Position.Z += Math.Abs(positionDifference.Z);
                }
                else if (_player.Position.Z > z)
                {
                    _player.Position.Z -= Math.Abs(positionDifference.Z);
                }
            }
            // On arrival the figure switches to a standing animation and the slot is cleared. The
            // step then reports done, and Update removes it.
            if (Vector3.Distance(_player.Position, orgPos) <= 0.01f)
            {
                result = true;
                SetPlayerAnimationLoop(AnimationKinds.StandCombined);
                _playerPositionDifference = null;
            }
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.MovePlayerToPosition, result);
        }

        /// <summary>
        /// Same walk as MovePlayerToPosition, applied to FatherDwarf with its own offset slot.
        /// FatherDwarf must be loaded, or every access below throws.
        /// </summary>
        private void MoveFatherDwarfToPosition(float x, float y, float z, float speed, AnimationKinds animationKind)
        {
            SetFatherDwarfAnimationLoop(animationKind);
            var result = false;
            var orgPos = new Vector3(x, y, z);
            if (_fatherDwarfPositionDifference == null)
            {
                _fatherDwarfPositionDifference = FatherDwarf.Position - orgPos;
            }

            var positionDifference = speed * _timeDifference * (Vector3)_fatherDwarfPositionDifference;
            if (FatherDwarf.Position.X != x)
            {
                if (Math.Abs(FatherDwarf.Position.X - x) < 2 * Math.Abs(positionDifference.X))
                {
                    FatherDwarf.Position.X = x;
                }
                if (FatherDwarf.Position.X < x)
                {
                    FatherDwarf.Position.X += Math.Abs(positionDifference.X);
                }
                else if (FatherDwarf.Position.X > x)
                {
                    FatherDwarf.Position.X -= Math.Abs(positionDifference.X);
                }
            }
            if (FatherDwarf.Position.Y != y)
            {
                if (Math.Abs(FatherDwarf.Position.Y - y) < 2 * Math.Abs(positionDifference.Y))
                {
                    FatherDwarf.Position.Y = y;
                }
                if (FatherDwarf.Position.Y < y)
                {
                    FatherDwarf.Position.Y += Math.Abs(positionDifference.Y);
                }
                else if (FatherDwarf.Position.Y > y)
                {
                    FatherDwarf.Position.Y -= Math.Abs(positionDifference.Y);
                }
            }
            if (FatherDwarf.Position.Z != z)
            {
                if (Math.Abs(FatherDwarf.Position.Z - z) < 2 * Math.Abs(positionDifference.Z))
                {
                    FatherDwarf.Position.Z = z;
                }
                if (FatherDwarf.Position.Z < z)
                {
                    FatherDwarf.Position.Z += Math.Abs(positionDifference.Z);
                }
                else if (FatherDwarf.Position.Z > z)
                {
                    FatherDwarf.Position.Z -= Math.Abs(positionDifference.Z);
                }
            }
            if (Vector3.Distance(FatherDwarf.Position, orgPos) <= 0.01f)
            {
                result = true;
                SetFatherDwarfAnimationLoop(AnimationKinds.StandCombined);
                _fatherDwarfPositionDifference = null;
            }
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.MoveFatherDwarfToPosition, result);
        }

        /// <summary>
        /// Turns the player at once. It reports no result, so it stays queued until a finished step
        /// runs before it.
        /// </summary>
        private void SetPlayerFacing(PlayerFacing facing)
        {
            _player.SetFacing(facing);
        }

        /// <summary>
        /// Turns the second figure at once; FatherDwarf must be loaded.
        /// </summary>
        private void SetFatherDwarfFacing(PlayerFacing facing)
        {
            FatherDwarf.SetFacing(facing);
        }

        /// <summary>
        /// Ninety degrees each way, converted to radians.
        /// </summary>
        private readonly float _customRotationPlus90 = MathHelper.ToRadians(90);
        private readonly float _customRotationMinus90 = MathHelper.ToRadians(-90);

        /// <summary>
        /// Built with the platform's separator, so the relative model path resolves on any file
        /// system.
        /// </summary>
        private string _fatherDwarfModelPath = string.Format("Data{0}Player{1}dwarf1.ms3d", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);

        /// <summary>
        /// Wraps a step for the queue. Times is null for untimed steps. SequenceId reads the queue
        /// count before Add, so it equals the index the entry will take.
        /// </summary>
        private CutSceneMethodMetadata Define(Action action, CutSceneMethodsEnum enumValue, CutSceneTimes times = null)
        {
            return new CutSceneMethodMetadata {
                Method = action,
                CutSceneMethos = enumValue,
                Times = times,
                SequenceId = _functionQueue.Count
            };
        }

        /// <summary>
        /// Runs once per frame. It advances the fade, types the caption, then walks the queue in
        /// order. Untimed steps run and are removed once they report done; unfinished ones stay and
        /// are retried next frame. Timed entries run once their end time has passed, and the first
        /// one whose time has not passed ends the pass.
        /// </summary>
        public void Update(GameTime gameTime, float timeDifference)
        {
            // Stored for the move steps called below. Each of them scales its per-frame step by
            // this value.
            _timeDifference = timeDifference;

            // Fade-in: lowers Transparency by 0.2 × delta until it reaches 0, writing the value to
            // the game console each frame. A forced value pauses it.
            if (_startSceneBlendIn && _forceTransparency == false)
            {
                Transparency -= timeDifference * 0.2f;
                GameConsole.Instance.WriteLine(Transparency.ToString());
                if (Transparency <= 0)
                {
                    _startSceneBlendIn = false;
                    Transparency = 0;
                }
            }

            // Fade-out: raises Transparency by 0.2 × delta and clears the flag once it reaches 1.
            // A forced value pauses it.
            if (_startSceneBlendOut && _forceTransparency == false)
            {
                Transparency += timeDifference * 0.2f;
                GameConsole.Instance.WriteLine(Transparency.ToString());
                if (Transparency >= 1)
                {
                    _startSceneBlendOut = false;
                    Transparency = 0;
                }
            }

            // Typewriter caption: one letter is added each time more than 75 ms have passed since
            // the last one. A finished line lingers, then clears itself.
            if (!string.IsNullOrEmpty(CurrentText))
            {
                if (CurrentText == CurrentTextDisplayed)
                {
                    if (_lastTextUpdateTime != null)
                    {
                        // The linger grows with length: a 20-character line stays 20 × 75 + 1250 =
                        // 2750 ms after its last letter.
                        var endWaitTimeMs = CurrentText.Length * 75 + 1250;
                        if (DateTime.Compare(DateTime.Now, ((DateTime)_lastTextUpdateTime).AddMilliseconds(endWaitTimeMs)) > 0)
                        {
                            CurrentText = string.Empty;
                            CurrentTextDisplayed = string.Empty;
                            _lastTextUpdateTime = null;
                        }
                    }
                }
                else
                {
                    if (_lastTextUpdateTime != null)
                    {
                        if (DateTime.Now.Subtract((DateTime)_lastTextUpdateTime).TotalMilliseconds > 75)
                        {
                            // If the typed part is as long as or longer than the full line yet
                            // differs from it, the line was replaced. The caption is blanked and
                            // typing restarts.
                            if (CurrentText.Length <= CurrentTextDisplayed.Length)
                            {
                                _sayFlag = false;
                                SayClear();
                            }
                                

                            // If the typed part is still a prefix of the line, the next character
                            // is appended. Otherwise the caption is reset, and the following frame
                            // starts again from the first letter.
                            if (CurrentText.Contains(CurrentTextDisplayed))
                            {
                                int length = CurrentTextDisplayed.Length;
                                CurrentTextDisplayed = CurrentTextDisplayed + CurrentText[length];
                                _lastTextUpdateTime = DateTime.Now;
                            }
                            else
                            {
                                CurrentTextDisplayed = string.Empty;
                                _lastTextUpdateTime = null;
                            }
                        }
                    }
                    else
                    {
                        // The first letter appears at once. CurrentText is non-empty here because
                        // of the check above, so index 0 exists.
                        CurrentTextDisplayed = CurrentText[0].ToString();
                        _lastTextUpdateTime = DateTime.Now;
                    }
                }
            }

            // Counts entries handled in this pass. The clean-up helpers use it to remove only
            // entries before the running step.
            _currentAction = 0;
            // Iterates over a copy, because steps remove entries from _functionQueue during the
            // loop.
            foreach (var cutSceneMethodMetadata in _functionQueue.ToList())
            {
                if (cutSceneMethodMetadata.Times == null)
                {
                    // Also stamps the start time here, so SceneStartedTime is set the frame the
                    // entry runs.
                    if(cutSceneMethodMetadata.CutSceneMethos == CutSceneMethodsEnum.BeginScene)
                        _sceneStarted = DateTime.Now;
                    cutSceneMethodMetadata.Method();
                    // Removal depends on the shared result flag. A step that sets no result of its
                    // own is removed only if the last reporting step finished.
                    if (_currentMethodResult.Item2)
                    {
                        _functionQueue.Remove(cutSceneMethodMetadata);
                    }
                    else if (cutSceneMethodMetadata.CutSceneMethos == CutSceneMethodsEnum.MoveCamera && 
                        _currentMethodResult.Item1 == CutSceneMethodsEnum.MoveCamera &&
                        _functionQueue.ElementAt(_functionQueue.IndexOf(cutSceneMethodMetadata) + 1).CutSceneMethos == CutSceneMethodsEnum.MoveCamera)
                    {
                        // An unfinished camera move followed directly by another one ends the
                        // pass. The second move, and everything after it, waits until the first
                        // arrives, so two camera moves never share the single offset slot.
                        return;
                    }
                    // An unfinished step stays queued, but the loop goes on. Later untimed steps
                    // run in the same frame, which is how a walk, a camera move and a caption
                    // overlap.
                    _currentAction++;
                    continue;
                }
                // The first timed entry whose end is still in the future stops the pass. Nothing
                // after a pending Wait runs before its window closes.
                if (DateTime.Compare(DateTime.Now, cutSceneMethodMetadata.Times.EndTimeMs) < 0)
                {
                    break;
                }
                // A timed entry whose window has ended runs once and is removed whatever result it
                // reports.
                cutSceneMethodMetadata.Method();
                _functionQueue.Remove(cutSceneMethodMetadata);
                _currentAction++;
            }
        }

        /// <summary>
        /// Does nothing by design. The delay comes entirely from the Times attached to its entry,
        /// which Update checks.
        /// </summary>
        private void Wait()
        {
            
        }

        /// <summary>
        /// Clears the scene times and sets the player's PostponedEndLevel flag. The step itself
        /// reports no result.
        /// </summary>
        private void EndScene()
        {
            _sceneStarted = null;
            _sceneEnd = null;
            _player.PostponedEndLevel = true;
        }

        /// <summary>
        /// Switches the player's current sector only when it differs. Single throws if the level
        /// has no sector with this id, or more than one.
        /// </summary>
        private void SetSector(int id)
        {
            if (_player.CurrentSectorId != id)
            {
                _player.CurrentSectorId = id;
                _player.CurrentSector = _level.SectorList.Single(x => x.Id == id);
            }
        }

        /// <summary>
        /// Stamps the start and calls UpdateTimes on every timed entry up to the first EndScene.
        /// This turns the script's counting offsets into end times that Update can compare with
        /// DateTime.Now, so it must run before the first Wait is checked.
        /// </summary>
        private void BeginScene()
        {
            _sceneStarted = DateTime.Now;
            _sceneEnd = null;
            foreach (var cutSceneMethodMetadata in _functionQueue)
            {
                if (cutSceneMethodMetadata.CutSceneMethos == CutSceneMethodsEnum.EndScene)
                {
                    break;
                }
                if (cutSceneMethodMetadata.Times != null)
                {
                    cutSceneMethodMetadata.Times.UpdateTimes();
                }
            }
        }

        /// <summary>
        /// Eases the camera position, and optionally its two angles, toward a target at a constant
        /// pace. A missing angle keeps the camera's current value. The step reports done only when
        /// both position and angles are within 0.01.
        /// </summary>
        private void MoveCamera(float x, float y, float z, float speed, float? updown = null, float? leftRight = null)
        {
            ForceUpdateTilesDoodads = true;
            var result = false;
            var orgPos = new Vector3(x, y, z);
            var rotationDiffrence = 0f;
            Vector2 desiredRot = new Vector2();
            // If either angle is given, the missing one is filled from the camera. The rotation
            // target then always has both components.
            if (updown != null || leftRight != null)
            {
                updown = updown ?? _camera.UpdownRot;
                leftRight = leftRight ?? _camera.LeftrightRot;

                desiredRot = new Vector2((float)updown, (float)leftRight);
            }

            if (_cameraPositionDifference == null)
            {
                _cameraPositionDifference = _camera.CameraPosition - orgPos;
            }
            
            // A rotation target of exactly (0, 0) equals the default, so it is treated as no
            // rotation and only the position moves.
            if (desiredRot != default(Vector2))
            {
                if (_cameraRotationDifference == null)
                {
                    // Cached on the first frame, like the position offset. The angle pace stays
                    // constant, and both angles finish together.
                    _cameraRotationDifference = new Vector2(_camera.UpdownRot, _camera.LeftrightRot) - desiredRot;
                }

                var rotationDifference = speed * _timeDifference * (Vector2)_cameraRotationDifference;
                if (_camera.UpdownRot != updown)
                {
                    if (Math.Abs(_camera.UpdownRot - (float)updown) < 2 * Math.Abs(rotationDifference.X))
                    {
                        _camera.UpdownRot = (float)updown;
                    }
                    if (_camera.UpdownRot < updown)
                    {
                        _camera.UpdownRot += Math.Abs(rotationDifference.X);
                    }
                    else if (_camera.UpdownRot > updown)
                    {
                        _camera.UpdownRot -= Math.Abs(rotationDifference.X);
                    }
                }
                if (_camera.LeftrightRot != leftRight)
                {
                    if (Math.Abs(_camera.LeftrightRot - (float)leftRight) < 2 * Math.Abs(rotationDifference.Y))
                    {
                        _camera.LeftrightRot = (float)leftRight;
                    }
                    if (_camera.LeftrightRot < leftRight)
                    {
                        _camera.LeftrightRot += Math.Abs(rotationDifference.Y);
                    }
                    else if (_camera.LeftrightRot > leftRight)
                    {
                        _camera.LeftrightRot -= Math.Abs(rotationDifference.Y);
                    }
                }

                // The remaining angle distance feeds the completion test. Without rotation it
                // stays 0, so only the position decides.
                rotationDiffrence = Vector2.Distance(new Vector2(_camera.UpdownRot, _camera.LeftrightRot), desiredRot);
            }

            // Trace: a move from (84.1, 2.86, -6.46) to (86.67, 2.91, -6.57) at speed 0.040 caches
            // (-2.57, -0.05, 0.11). Each frame then steps about (0.103, 0.002, 0.0044) × delta
            // toward the target.
            var positionDifference = speed * _timeDifference * (Vector3)_cameraPositionDifference;
            if (_camera.CameraPosition.X != x)
            {
                if (Math.Abs(_camera.CameraPosition.X - x) < 2 * Math.Abs(positionDifference.X))
                {
                    // Snaps this axis within two steps of the target by rebuilding the whole
                    // position vector with the other two components kept.
                    _camera.CameraPosition = new Vector3(x, _camera.CameraPosition.Y, _camera.CameraPosition.Z);
                }
                if (_camera.CameraPosition.X < x)
                {
                    _camera.CameraPosition += new Vector3(Math.Abs(positionDifference.X), 0, 0);
                }
                else if (_camera.CameraPosition.X > x)
                {
                    _camera.CameraPosition -= new Vector3(Math.Abs(positionDifference.X), 0, 0);
                }
            }
            if (_camera.CameraPosition.Y != y)
            {
                if (Math.Abs(_camera.CameraPosition.Y - y) < 2 * Math.Abs(positionDifference.Y))
                {
                    _camera.CameraPosition = new Vector3(_camera.CameraPosition.X, y, _camera.CameraPosition.Z);
                }
                if (_camera.CameraPosition.Y < y)
                {
                    _camera.CameraPosition += new Vector3(0, Math.Abs(positionDifference.Y), 0);
                }
                else if (_camera.CameraPosition.Y > y)
                {
                    _camera.CameraPosition -= new Vector3(0, Math.Abs(positionDifference.Y), 0);
                }
            }
            if (_camera.CameraPosition.Z != z)
            {
                if (Math.Abs(_camera.CameraPosition.Z - z) < 2 * Math.Abs(positionDifference.Z))
                {
                    _camera.CameraPosition = new Vector3(_camera.CameraPosition.X, _camera.CameraPosition.Y, z);
                }
                if (_camera.CameraPosition.Z < z)
                {
                    _camera.CameraPosition += new Vector3(0, 0, Math.Abs(positionDifference.Z));
                }
                else if (_camera.CameraPosition.Z > z)
                {
                    _camera.CameraPosition -= new Vector3(0, 0, Math.Abs(positionDifference.Z));
                }
            }


            // Both offsets are cleared only on arrival, so the next camera move captures fresh
            // ones.
            if (Vector3.Distance(_camera.CameraPosition, orgPos) <= 0.01f && rotationDiffrence <= 0.01f)
            {
                result = true;
                _cameraPositionDifference = null;
                _cameraRotationDifference = null;
            }
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.MoveCamera, result);
        }

        /// <summary>
        /// Cuts the camera to a fixed position, and to the angles if given. Earlier camera moves
        /// still queued are dropped first, so none of them can keep pulling the camera after the
        /// cut.
        /// </summary>
        private void SetCamera(float x, float y, float z, float? upDown = null, float? leftRight = null)
        {
            ClearPendingMoveCameras();
            _camera.CameraPosition = new Vector3(x, y, z);
            if (upDown != null)
            {
                _camera.UpdownRot = (float)upDown;
            }
            if (leftRight != null)
            {
                _camera.LeftrightRot = (float)leftRight;
            }
            ForceUpdateTilesDoodads = true;
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.SetCamera, true);
        }

        /// <summary>
        /// Plays the sound through a positional emitter at the given point.
        /// </summary>
        private void PlaySound(SoundActionItem sound, Vector3 position)
        {
            if (_audioManager != null)
                _audioManager.Play3DSound(sound, new FakeAudioEmitter(position));
        }

        /// <summary>
        /// Places the player at once in a standing animation and reports done. Only in level 12
        /// does it first remove MovePlayerToPosition entries before the current position, so an
        /// unfinished walk cannot resume from the new spot. The optional rotation overrides the
        /// player's facing angle.
        /// </summary>
        private void SetPlayerPosition(float x, float y, float z, float? customRotation = null)
        {
            SetPlayerAnimationLoop(AnimationKinds.StandCombined);
            var counter = 0;
            if (_level.Metadata.LevelId == 12)
            {
                var cutScenes = new List<CutSceneMethodMetadata>();
                foreach (var cutScene in _functionQueue)
                {
                    if (cutScene.CutSceneMethos == CutSceneMethodsEnum.MovePlayerToPosition && counter < _currentAction)
                        cutScenes.Add(cutScene);
                    counter++;
                }

                if (cutScenes.Any())
                {
                    foreach (var cutScene in cutScenes)
                    {
                        _functionQueue.Remove(cutScene);
                    }
                }
            }

            _player.Position = new Vector3(x, y, z);
            if (customRotation != null)
            {
                _player.CustomRotation = (float)customRotation;
            }

            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.SetPlayerPosition, true);
        }

        /// <summary>
        /// Places the second figure at once in a standing animation, with an optional custom
        /// rotation. FatherDwarf must be loaded.
        /// </summary>
        private void SetFatherDwarfPosition(float x, float y, float z, float? customRotation = null)
        {
            SetFatherDwarfAnimationLoop(AnimationKinds.StandCombined);
            FatherDwarf.Position = new Vector3(x, y, z);
            if (customRotation != null)
            {
                FatherDwarf.CustomRotation = (float)customRotation;
            }

            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.SetFatherDwarfPosition, true);
        }

        /// <summary>
        /// Places a doodad instantly: position, OrgPosition, optional scale, and any rotation axes
        /// given; missing axes keep their current value. A missing id is only logged to the game
        /// console.
        /// </summary>
        private void SetDoodad(int id, float x, float y, float z, float? rotX = null, float? rotY = null, float? rotZ = null, float? scale = null)
        {
            var doodad = _level.Doodads.Find(d => d.EditorId == id);
            if (doodad != null)
            {
                if (scale != null)
                {
                    doodad.Scale = (float)scale;
                }
                doodad.OrgPosition = new Vector3(x, y, z);
                doodad.Position = new Vector3(x, y, z);
                doodad.IsMovedInCutScene = true;
                doodad.Rotation = new Vector3(rotX != null ? (float)rotX : doodad.Rotation.X,
                    rotY != null ? (float)rotY : doodad.Rotation.Y, rotZ != null ? (float)rotZ : doodad.Rotation.Z);
                doodad.UpdateScaleWorldMatrix();
            }
            else
            {
                GameConsole.Instance.WriteLine("Cutscene: can't find doodad with id=" + id);
            }

            // Reports done even when the doodad was missing, so the step never blocks the queue.
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.SetDoodad, true);
        }

        private void SetPlayerAnimationLoop(AnimationKinds animationKind)
        {
            _player.SetAnimation(animationKind);
        }

        private void SetFatherDwarfAnimationLoop(AnimationKinds animationKind)
        {
            FatherDwarf.SetAnimation(animationKind);
        }

        /// <summary>
        /// Only raises the flag; other code reads ForceStopPlayerAnimation to freeze the player's
        /// current frame.
        /// </summary>
        private void PausePlayerAnimation()
        {
            ForceStopPlayerAnimation = true;
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.PausePlayerAnimation, true);
        }

        private void ResumePlayerAnimation()
        {
            ForceStopPlayerAnimation = false;
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.ResumePlayerAnimation, true);
        }

        /// <summary>
        /// Shows or hides the second figure without loading or unloading its model.
        /// </summary>
        private void SetFatherDwarfVisibility(bool isVisible)
        {
            IsFatherDwarfVisible = isVisible;
            _currentMethodResult = new Tuple<CutSceneMethodsEnum, bool>(CutSceneMethodsEnum.SetFatherDwarfVisibility, true);
        }

        /// <summary>
        /// Builds a step closure from the named string parameters of a data-driven script. All
        /// values are parsed up front: floats and ints use the invariant culture, and enum names go
        /// through Enum.Parse. Each case checks its required values and throws an Exception naming
        /// the first one missing. Kinds without a case return null.
        /// </summary>
        private Action GetAction(CutSceneMethodsEnum function, Dictionary<string, string> parameters = null)
        {
            const string prefix = "CutScene exception for ";
            parameters = parameters ?? new Dictionary<string, string>();
            // Enum.Parse throws on a name that is not an AnimationKinds member, before the switch
            // is reached.
            var animKinds = parameters.ContainsKey("animationKind") ? (AnimationKinds)Enum.Parse(typeof(AnimationKinds), parameters["animationKind"]) : (AnimationKinds?)null;
            // Invariant culture makes "1.5" parse the same on every locale; a comma decimal would
            // fail here.
            var transparency = parameters.ContainsKey("transparency") ? float.Parse(parameters["transparency"], CultureInfo.InvariantCulture) : (float?)null;
            var x = parameters.ContainsKey("x") ? float.Parse(parameters["x"], CultureInfo.InvariantCulture) : (float?)null;
            var y = parameters.ContainsKey("y") ? float.Parse(parameters["y"], CultureInfo.InvariantCulture) : (float?)null;
            var z = parameters.ContainsKey("z") ? float.Parse(parameters["z"], CultureInfo.InvariantCulture) : (float?)null;
            var rotX = parameters.ContainsKey("rotX") ? float.Parse(parameters["rotX"], CultureInfo.InvariantCulture) : (float?) null;
            var rotY = parameters.ContainsKey("rotY") ? float.Parse(parameters["rotY"], CultureInfo.InvariantCulture) : (float?) null;
            var rotZ = parameters.ContainsKey("rotZ") ? float.Parse(parameters["rotZ"], CultureInfo.InvariantCulture) : (float?) null;
            var speed = parameters.ContainsKey("speed") ? float.Parse(parameters["speed"], CultureInfo.InvariantCulture) : (float?)null;
            var upDown = parameters.ContainsKey("upDown") ? float.Parse(parameters["upDown"], CultureInfo.InvariantCulture) : (float?) null;
            var leftRight = parameters.ContainsKey("leftRight") ? float.Parse(parameters["leftRight"], CultureInfo.InvariantCulture) : (float?) null;
            var customRotation = parameters.ContainsKey("customRotation") ? float.Parse(parameters["customRotation"], CultureInfo.InvariantCulture) : (float?) null;
            var text = parameters.ContainsKey("text") ? parameters["text"] : null;
            var id = parameters.ContainsKey("id") ? int.Parse(parameters["id"], CultureInfo.InvariantCulture) : (int?)null;
            var facing = parameters.ContainsKey("facing") ? (PlayerFacing)Enum.Parse(typeof(PlayerFacing), parameters["facing"]) : (PlayerFacing?)null;

            switch (function)
            {
                case CutSceneMethodsEnum.BeginScene:
                    return () => BeginScene();
                case CutSceneMethodsEnum.BlendInScene:
                    return () => BlendInScene();
                case CutSceneMethodsEnum.BlendOutScene:
                    return () => BlendOutScene();
                case CutSceneMethodsEnum.EndScene:
                    return () => EndScene();
                case CutSceneMethodsEnum.ForceTransparency:
                    if (transparency == null)
                    {
                        throw new Exception(prefix + "transparency");
                    }
                    return () => ForceTransparency((float)transparency);
                case CutSceneMethodsEnum.MoveCamera:
                    if (x == null)
                    {
                        throw new Exception(prefix + "x");
                    }
                    if (y == null)
                    {
                        throw new Exception(prefix + "y");
                    }
                    if (z == null)
                    {
                        throw new Exception(prefix + "z");
                    }
                    if (speed == null)
                    {
                        throw new Exception(prefix + "speed");
                    }
                    return () => MoveCamera((float)x, (float)y, (float)z, (float)speed, upDown, leftRight);
                case CutSceneMethodsEnum.MoveDoodadToPosition:
                    if (id == null)
                    {
                        throw new Exception(prefix + "id");
                    }
                    if (x == null)
                    {
                        throw new Exception(prefix + "x");
                    }
                    if (y == null)
                    {
                        throw new Exception(prefix + "y");
                    }
                    if (z == null)
                    {
                        throw new Exception(prefix + "z");
                    }
                    if (speed == null)
                    {
                        throw new Exception(prefix + "speed");
                    }
                    return () => MoveDoodadToPosition((int)id, (float)x, (float)y, (float)z, (float)speed);
                case CutSceneMethodsEnum.MovePlayerToPosition:
                    if (x == null)
                    {
                        throw new Exception(prefix + "x");
                    }
                    if (y == null)
                    {
                        throw new Exception(prefix + "y");
                    }
                    if (z == null)
                    {
                        throw new Exception(prefix + "z");
                    }
                    if (speed == null)
                    {
                        throw new Exception(prefix + "speed");
                    }
                    if (animKinds == null)
                    {
                        throw new Exception(prefix + "animKinds");
                    }
                    return () => MovePlayerToPosition((float)x, (float)y, (float)z, (float)speed, (AnimationKinds)animKinds);
                case CutSceneMethodsEnum.PlayerSay:
                    if (text == null)
                    {
                        throw new Exception(prefix + "text");
                    }
                    // Speech built here always uses id 0, so it passes the _lastSayId guard only
                    // until a line with a higher id has been shown.
                    return () => PlayerSay(0, text);
                case CutSceneMethodsEnum.SetCamera:
                    if (x == null)
                    {
                        throw new Exception(prefix + "x");
                    }
                    if (y == null)
                    {
                        throw new Exception(prefix + "y");
                    }
                    if (z == null)
                    {
                        throw new Exception(prefix + "z");
                    }
                    return () => SetCamera((float)x, (float)y, (float)z, upDown, leftRight);
                case CutSceneMethodsEnum.SetDoodad:
                    if (id == null)
                    {
                        throw new Exception(prefix + "id");
                    }
                    if (x == null)
                    {
                        throw new Exception(prefix + "x");
                    }
                    if (y == null)
                    {
                        throw new Exception(prefix + "y");
                    }
                    if (z == null)
                    {
                        throw new Exception(prefix + "z");
                    }
                    // Scale is not read from the parameters; only position and rotation reach
                    // SetDoodad.
                    return () => SetDoodad((int)id, (float)x, (float)y, (float)z, rotX, rotY, rotZ);
                case CutSceneMethodsEnum.SetPlayerAnimationLoop:
                    if (animKinds == null)
                    {
                        throw new Exception(prefix + "animKinds");
                    }
                    return () => SetPlayerAnimationLoop((AnimationKinds)animKinds);
                case CutSceneMethodsEnum.SetPlayerFacing:
                    if (facing == null)
                    {
                        throw new Exception(prefix + "facing");
                    }
                    return () => SetPlayerFacing((PlayerFacing)facing);
                case CutSceneMethodsEnum.SetPlayerPosition:
                    if (x == null)
                    {
                        throw new Exception(prefix + "x");
                    }
                    if (y == null)
                    {
                        throw new Exception(prefix + "y");
                    }
                    if (z == null)
                    {
                        throw new Exception(prefix + "z");
                    }
                    return () => SetPlayerPosition((float)x, (float)y, (float)z, customRotation);
                case CutSceneMethodsEnum.StopForceTransparency:
                    return () => StopForceTransparency();
                case CutSceneMethodsEnum.Wait:
                    return () => Wait();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns one function element into an action, its kind and an optional time window. Child
        /// elements that carry attributes become name/value pairs. Each such child needs both name
        /// and value attributes, and a repeated name throws from Dictionary.Add.
        /// </summary>
        private static Tuple<Action, CutSceneMethodsEnum, CutSceneTimes> ParseFunction(XElement xElement, string functionName, int? t0, int? t1)
        {
            var parameters = new Dictionary<string, string>();
            foreach (var node in xElement.Nodes())
            {
                var element = node as XElement;
                if (element != null && element.HasAttributes)
                {
                    var name = element.Attribute("name").Value.ToString();
                    var value = element.Attribute("value").Value.ToString();
                    parameters.Add(name, value);
                }
            }

            // An empty dictionary becomes null, and GetAction turns null back into an empty one.
            if (parameters.Count == 0)
            {
                parameters = null;
            }

            CutSceneTimes times = null;
            // A window is built only when both t0 and t1 are present. With either missing the step
            // is untimed.
            if (t0 != null && t1 != null)
            {
                times = new CutSceneTimes((int)t0, (int)t1);
            }

            // Enum.Parse is case-sensitive here and throws for an unknown function name.
            var function = (CutSceneMethodsEnum) Enum.Parse(typeof (CutSceneMethodsEnum), functionName);
            // The method is static, so it builds the action through the singleton; the closures
            // therefore act on Instance's current state.
            return new Tuple<Action, CutSceneMethodsEnum, CutSceneTimes>(Instance.GetAction(function, parameters), function, times);
        }

        /// <summary>
        /// Reads each function element of a cut-scene element into a list, in document order. A
        /// null element yields an empty list.
        /// </summary>
        private static List<Tuple<Action, CutSceneMethodsEnum, CutSceneTimes>> GetCutScene(XElement cutSceneXml)
        {
            var result = new List<Tuple<Action, CutSceneMethodsEnum, CutSceneTimes>>();
            if (cutSceneXml != null)
            {
                var functions = cutSceneXml.Elements("function");
                foreach (var xElement in functions)
                {
                    // Every function element needs a name attribute; ParseFunction reads its
                    // Value.
                    var name = xElement.Attribute("name");
                    int? t0 = null;
                    int? t1 = null;
                    
                    if (xElement.Attribute("t0") != null)
                    {
                        // Uses int.Parse with the current culture, unlike the invariant parsing of
                        // parameters.
                        t0 = int.Parse(xElement.Attribute("t0").Value.ToString());
                    }
                    
                    if (xElement.Attribute("t1") != null)
                    {
                        t1 = int.Parse(xElement.Attribute("t1").Value.ToString());
                    }
                    
                    result.Add(ParseFunction(xElement, name.Value, t0, t1));
                }
            }

            return result;
        }

        /// <summary>
        /// Index of the running step within the current Update pass. Init's Cleanup and each Update
        /// reset it to 0.
        /// </summary>
        private int _currentAction = -1;
    }
}
