/*
 * Drives the playable character each frame. ProcessInput turns keyboard, gamepad and virtual-pad
 * state into facing, animation, camera yaw, attacks and jumps. It hands tile movement to
 * MoveForward, which finds the grid tile under the target point, slows the step on slopes, clamps
 * it against blocked tile edges and ray-casts the ground height. Boss levels instead place the
 * player on a circle around the boss center, using the MovementAround angle and _radius. Pickups,
 * crate and enemy hits, death, checkpoint respawn and end-of-level saving share TileStandingOn,
 * the jump fields and the backwards limit. CollisionsWithItemsCrates must run before an attack to
 * fill the crate candidates, and UpdateBoundingBox reads the world matrix that DrawModelAnimated
 * stores.
 */
using System;
using MideRo.Graphics;
using MideRo.World;
using MideRo.Graphics.ModelBase;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using MideRo.Screens;
using MideRo.Graphics.Helper;
using MideRo.Logics;
using MideRo.Audio;
using MideRo.Screens.Manager;
using MideRo.Screens.HighScores;
using System.Linq;
using MideRo.Phone;
using System.Threading.Tasks;
using PlatformerServicesMono.Repository;
using PlatformerServices.Domain.Data;
using MideRo.Logics.Boss;
using MideRo.Audio.AudioLevel;
using MideRo.Graphics._2d.CheckPointText;
using MideRo.Graphics.EnemyLifeBar;
using MideRo.Others;
using MideRo.Others.Milkshape;
using MideRo.Screens.Credits;
using MideRo.Logics.Simplified;
using FennoLia.Phone;

namespace MideRo.Player
{
    /// <summary>
    ///   Handle player character.
    /// </summary>
    public class Player : SkinnedModelData, IBoundingBoxable
    {
        /// <summary>
        /// Shared sound player. Sounds are played with the player, or a fixed emitter at the
        /// player's spot, as the source. Most calls first check IsPlayed, so a sound that is still
        /// running is not restarted.
        /// </summary>
        public AudioManager AudioManager;
        /// <summary>
        /// Passed to Model.Render. Boss input sets it true when D is held and in most level-11
        /// moves, and false on A and on the moves that face Back. A forced camera update also sets
        /// it true.
        /// </summary>
        public bool MovingRightBoss = false;
        /// <summary>
        /// Smallest X the player may walk back to when the level forbids backtracking. Zero means
        /// unset: ProcessInput seeds it with the current X and raises it to four units behind the
        /// farthest X reached while not facing back. MoveToCheckPoint resets it to the respawn X.
        /// </summary>
        private float _maxBackwardsPositionX;
        private readonly Level _level;
        private readonly Random _random = new Random();
        private readonly Camera _camera;
        private readonly Interface _interface;
        /// <summary>
        /// Plain left or right input in regular levels moves at 90 percent of the forward step.
        /// </summary>
        private const float MoveLeftRightModifier = 0.9f;

        /// <summary>
        /// On boss levels the camera orbits four units farther from the boss center than the
        /// player. For that reason _radiusCamera is recomputed as _radius plus this after every
        /// radius change.
        /// </summary>
        private const float _radiusCameraDistance = 4.0f;
        /// <summary>
        /// Boss-level angle in radians around BossController's level center. It is only written
        /// through MovementAround, which wraps it.
        /// </summary>
        private double _movementAround = 0;
        /// <summary>
        /// Previous input states used to detect a new press of the pause input. _oldGamePadState is
        /// filled from the virtual pad, so only the virtual Start button is edge-tested, not the
        /// real gamepad's.
        /// </summary>
        private KeyboardState _oldKeyboardState;
        private GamePadState _oldGamePadState;

        /// <summary>
        /// When true, the next boss-level ProcessInput call recomputes position and camera from the
        /// current angle even without movement input. It then clears the flag.
        /// </summary>
        internal bool RequiresCameraForcedUpdate = false;
        internal bool RanCameraForcedUpdate = false;

        /// <summary>
        /// Assigned from outside. ProcessCheckPoint calls SetActive on it when a new checkpoint
        /// tile is reached, so it has to be set before that can happen.
        /// </summary>
        internal CheckPointTextSystem CheckPointTextSystem;

        /// <summary>
        /// A crate hit needs every per-axis distance to be at most this, after
        /// IsValidAttackDistance has applied its facing correction.
        /// </summary>
        private const float ValidAttackDistanceCrate = 0.9f;
        /// <summary>
        /// Enemy hit limits on the largest per-axis distance minus the enemy's radius. The plain
        /// limit is for still enemies or ones moving in Z. Enemies moving in X or Y get the wider
        /// limits. Each limit is increased by that enemy's moving offset.
        /// </summary>
        private const float ValidAttackDistanceEnemy = 0.7f;
        private const float ValidAttackDistanceEnemyMoveX = 1.2f;
        private const float ValidAttackDistanceEnemyMoveY = 0.8f;

        /// <summary>
        /// Second player box, used for enemy contact and built in UpdateBoundingBox. It has the
        /// same width as _boundingBox but lies 0.3 further toward negative X.
        /// </summary>
        private BoundingBox _boundingBoxEnemiesCollission;

        /// <summary>
        /// True while the jump rises. It is cleared at the one-unit apex, when landing logic starts
        /// the fall, or when MoveForward turns a height drop into a fall.
        /// </summary>
        private bool _jumpUp;
        /// <summary>
        /// Height change per ProcessInput call while rising or falling. It is not scaled by the
        /// frame amount, so a full one-unit rise takes about 17 calls.
        /// </summary>
        private const float JumpSpeed = 0.06f;
        /// <summary>
        /// Set when MoveForward turns a height difference above 0.3 into a fall. While it is set,
        /// every ProcessInput call requests a camera update; only starting a new jump clears it.
        /// </summary>
        private bool _jumpFromHighPoint;
        /// <summary>
        /// True when the player is more than 0.3 below the surface of a floating or doodad-bound
        /// tile. MoveForward then treats the tile as ordinary ground, and
        /// FixPositionOnFloatingGround leaves the height alone.
        /// </summary>
        private bool _treatAsNormalTile;
        /// <summary>
        /// Tile found by the last MoveForward lookup. While the target stays in the same grid cell
        /// it is reused without calling FindTile. A zero-length move uses it directly to re-snap
        /// the height.
        /// </summary>
        private LevelTile _lastMovedOnTile;

        /// <summary>
        /// Boss orbit radius. Because it is static, every Player shares it; the constructor sets it
        /// back to 6.5, and level-11 input keeps it between 2.32 and 7.15.
        /// </summary>
        private static float _radius = 6.5f;

        /// <summary>
        /// Starts at 10.5, the initial radius plus the camera distance, and is kept at that sum
        /// whenever the radius changes.
        /// </summary>
        private float _radiusCamera = _radius + _radiusCameraDistance;

        /// <summary>
        /// Small offset passed to Model.Render together with the position. UpdateRenderChange
        /// chooses it from the facing and either the Z position or the boss angle.
        /// </summary>
        public Vector3 RenderChange = new Vector3(0, 0, 0);

        /// <summary>
        /// Set by MoveForward, by boss movement on every call, by SetStartingPosition and by
        /// MoveToCheckPoint. Jumping, attacks on crates and footstep sounds all read it.
        /// </summary>
        public LevelTile TileStandingOn { get; private set; }

        /// <summary>
        /// Ground material of the current tile. MoveForward refreshes it, and PlayMovementSound
        /// reads it to choose the footstep sound.
        /// </summary>
        public WalkingOn TileStandingOnGroundKind { get; private set; }

        /// <summary>
        /// Set from outside. When true, GetGroundKind reports water and PlayMovementSound adds a
        /// splash.
        /// </summary>
        public bool IsInWater { get; set; }

        /// <summary>
        /// The setter wraps the angle into [0, 2π): a negative value gets one 2π added, then the
        /// remainder by 2π is kept. Example: -0.5 becomes 5.783 and 7.0 becomes 0.717. Only one 2π
        /// is added, so the wrapped range is guaranteed for inputs from -2π upward.
        /// </summary>
        public double MovementAround
        {
            get
            {
                return _movementAround;
            }
            set
            {
                if (value < 0)
                {
                    value += Math.PI * 2;
                }

                _movementAround = value % (Math.PI * 2);
            }
        }

        /// <summary>
        /// Minimal constructor that sets only the position. Level, camera, model, screen manager
        /// and audio stay unassigned, so the input, movement and drawing methods that need them are
        /// not usable on such an instance.
        /// </summary>
        public Player(Vector3 position)
        {
            this.Position = position;
        }
        /// <summary>
        /// Builds the playable character with three lives, no diamonds, no rotation, not jumping,
        /// and flagged as standing on a jumping place. The model comes from the screen manager, and
        /// the player is placed on the level's starting tile.
        /// </summary>
        public Player(string modelPath, GraphicsDevice device, Level level, Camera camera, Interface guiInterface, ScreenManager screenManager, AudioManager audioManager)
        {
            this.LifeCount = 3;
            this.DiamondCount = 0;
            this.IsStandingOnJumpingPlace = true;
            this.IsJumping = false;
            this.JumpPosition = 0;
            this.RotationQuaternion = Quaternion.Identity;

            // The model is built only when the screen manager has none yet. After that it is
            // shared by every Player created with that manager.
            if (screenManager.Model == null)
            {
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(PhoneFileSystemHelper.Instance.GetFileBytes(modelPath)))
                {
                    screenManager.Model = new MilkshapeModel(modelPath, device, false);
                }
            }

            this.Model = screenManager.Model;
            this.ScreenManager = screenManager;
            this.CurrentAnimation = AnimationKinds.NoAnimation;
            this.Scale = 0.02f;
            this.SetAnimation(AnimationKinds.Stand3);

            _level = level;
            _camera = camera;
            // The attack code compares CustomRotation with this base-class value to choose which
            // set of direction rules applies to enemies and crates.
            this.CustomRotation = _customRotationMinus90;
            this.UserInputEnabled = true;
            _interface = guiInterface;

            // Puts the player on the starting tile and records that tile. If the level has no
            // starting tile, an error is printed and the position stays as it was.
            this.SetStartingPosition(_level);

            this.AudioManager = audioManager;

            // Reset on every construction because the radius is static, and level-11 input may
            // have shrunk or grown it for an earlier instance.
            _radius = 6.5f;
        }

        /// <summary>
        /// God mode: PlayerDie ignores every call while this is set. The virtual B button turns it
        /// on, and nothing in this class turns it off.
        /// </summary>
        public bool CheatIsGod { get; set; }

        /// <summary>
        /// Snapshot of the last checkpoint reached. MoveToCheckPoint and ProcessCheckPoint read it
        /// without a null check, so it must be assigned before either runs.
        /// </summary>
        public CheckPointVisited LastCheckPointVisited { get; set; }

        /// <summary>
        /// Chooses RenderChange. Outside level 11 the offset depends on facing and on Z: past Z -25
        /// the factor is |Z|/100, otherwise (25-|Z|)/25. Example facing Left: Z -40 gives a factor
        /// of 0.4 and a Z offset of 0.7; Z -10 gives 0.6 and -0.225. On level 11, fixed offsets are
        /// taken from the band the boss angle falls in.
        /// </summary>
        public void UpdateRenderChange()
        {
            if (_level.Metadata.LevelId != 11)
            {
                if (this.PlayerFacing == PlayerFacing.Left)
                {
                    float ab;
                    if (this.Position.Z < -25)
                    {
                        ab = Math.Abs(this.Position.Z) / 100f;
                        this.RenderChange = new Vector3(0, 0, ab * 1.75f);
                    }
                    else
                    {
                        ab = (25 - Math.Abs(this.Position.Z)) / 25f;
                        this.RenderChange = new Vector3(0f, 0, ab * -0.375f);
                    }
                }
                else if (this.PlayerFacing == PlayerFacing.Right)
                {
                    float ab;
                    if (this.Position.Z < -25)
                    {
                        ab = Math.Abs(this.Position.Z) / 100f;
                        this.RenderChange = new Vector3(0, 0, ab * -1.75f);
                    }
                    else
                    {
                        ab = (25 - Math.Abs(this.Position.Z)) / 25f;
                        this.RenderChange = new Vector3(0f, 0, ab * 0.75f);
                    }

                }
                else if (this.PlayerFacing == PlayerFacing.Back)
                {
                    float ab;
                    if (this.Position.Z < -25)
                    {
                        ab = Math.Abs(this.Position.Z) / 100f;
                        this.RenderChange = new Vector3(ab * 1.25f, 0, 0);
                    }
                    else
                    {
                        ab = (25 - Math.Abs(this.Position.Z)) / 25f;
                        this.RenderChange = new Vector3(ab * -0.75f, 0f, 0f);
                    }

                }
                else if (this.PlayerFacing == PlayerFacing.Ahead)
                {
                    if (this.Position.Z < -25)
                    {
                        var aa = Math.Abs(this.Position.Z) / 100f;
                        this.RenderChange = new Vector3(aa * -1.35f, 0, 0);
                    }
                    else
                    {
                        this.RenderChange = Vector3.Zero;
                    }
                }
                else if (this.PlayerFacing == PlayerFacing.AheadLeft)
                {
                    // The diagonal ahead facings use fixed offsets that do not depend on Z.
                    this.RenderChange = new Vector3(-0.5f, 0, 0.5f);
                }
                else if (this.PlayerFacing == PlayerFacing.AheadRight)
                {
                    this.RenderChange = new Vector3(0, 0, -0.2f);
                }
                else if (this.PlayerFacing == PlayerFacing.BackRight)
                {
                    // The back diagonals use the Z-dependent factor for X but a fixed Z offset.
                    float ab = 0f;
                    if (this.Position.Z < -25)
                    {
                        ab = Math.Abs(this.Position.Z) / 100f;
                    }
                    else
                    {
                        ab = (25 - Math.Abs(this.Position.Z)) / 25f;
                    }

                    RenderChange = new Vector3(1 * ab, 0, -0.25f);
                }
                else if (this.PlayerFacing == PlayerFacing.BackLeft)
                {
                    float ab = 0f;
                    if (this.Position.Z < -25)
                    {
                        ab = Math.Abs(this.Position.Z) / 100f;
                    }
                    else
                    {
                        ab = (25 - Math.Abs(this.Position.Z)) / 25f;
                    }

                    RenderChange = new Vector3(1 * ab, 0, 0.4f);
                }
                else
                {
                    // Any other facing is drawn with no offset.
                    RenderChange = Vector3.Zero;
                }
            }
            else
            {
                // Level 11 splits the angle into 0.75-radian bands. Only Ahead, Left and Right are
                // handled. Any other facing keeps the previous RenderChange, and so does an angle
                // of exactly 5.25, which fits no band.
                if (MovementAround > 5.25)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.5f, 0, 0.0f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(-0.2f, 0, -1f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(-0.5f, 0, 0.1f);
                    }
                }
                else if (MovementAround < 0.75)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.1f, 0, 0.0f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(0f, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(-0.5f, 0, 0.7f);
                    }
                }
                else if (MovementAround >= 0.75 && MovementAround < 1.5)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.1f, 0, 0.0f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(0, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(-0.3f, 0, 0.9f);
                    }
                }
                else if (MovementAround >= 1.5 && MovementAround < 2.25)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.2f, 0, 0.0f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(-0.1f, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(0.1f, 0, 1f);
                    }
                }
                else if (MovementAround >= 2.25 && MovementAround < 3)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.4f, 0, 0.0f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(-0.1f, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(0.1f, 0, 0.7f);
                    }
                }
                else if (MovementAround >= 3 && MovementAround < 3.75)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.2f, 0, -0.1f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(-0.1f, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(0.2f, 0, 0.3f);
                    }
                }
                else if (MovementAround >= 3.75 && MovementAround < 4.5)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.2f, 0, -0.1f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(-0.1f, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(0f, 0, 0.3f);
                    }
                }
                else if (MovementAround >= 4.5 && MovementAround < 5.25)
                {
                    if (this.PlayerFacing == PlayerFacing.Ahead)
                    {
                        this.RenderChange = new Vector3(0.2f, 0, -0.1f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Left)
                    {
                        this.RenderChange = new Vector3(-0.1f, 0, -0.7f);
                    }
                    else if (this.PlayerFacing == PlayerFacing.Right)
                    {
                        this.RenderChange = new Vector3(0f, 0, 0.3f);
                    }
                }

            }


        }

        /// <summary>
        /// Renders the model and stores the world matrix it returns; UpdateBoundingBox later builds
        /// both player boxes from that matrix. On phones, drawing waits until the vertices are
        /// ready, and the matrix keeps its last value meanwhile. Ambient light is raised by 0.2 for
        /// the player in both cases.
        /// </summary>
        public void DrawModelAnimated(Camera cam, float ambientLightPower, Level level, Technique technique, Effect effect, Plane? plane)
        {
             if (Settings.IsPhone)
             {
                  if (Model.AreVerticesReady)
                  {
                      WorldMatrix = Model.Render(cam, PlayerFacing, Position, Scale, RotationQuaternion, CustomRotation, RenderChange, level, ambientLightPower+0.2f, technique, effect, plane,MovingRightBoss);
                  }
             }
             else
             {
                  WorldMatrix = Model.Render(cam, PlayerFacing, Position, Scale, RotationQuaternion, CustomRotation, RenderChange, level, ambientLightPower + 0.2f, technique, effect, plane, MovingRightBoss);
             }
        }
        /// <summary>
        /// Centers the player on a tile's grid cell and puts it on the tile surface. Grid Z maps to
        /// negative world Z, so tile X 10, Z 3 gives (10.5, tile Y, -3.5). A ray is cast straight
        /// down from int.MaxValue onto the triangle of vertices 0-2, then 3-5. The first hit sets
        /// Y; with no hit, Y stays at the tile's Y.
        /// </summary>
        public void SetPosition(LevelTile tile)
        {
			this.Position = new Vector3(tile.X + 0.5f, tile.Y, -tile.Z - 0.5f);
			
            var c = new Vector3(this.Position.X, int.MaxValue, this.Position.Z);
            var d = new Vector3(0, -1, 0);

            if (tile != null)
            {
                var pointOnTile = LibraryOthers.GetRayTriangleIntersectionPointPlayer(c, d, tile.VerticesArray[0].Position, tile.VerticesArray[1].Position, tile.VerticesArray[2].Position, this, tile);
                if (pointOnTile != null)
                {
                    Position.Y = pointOnTile.Value.Y;
                    return;
                }

                pointOnTile = LibraryOthers.GetRayTriangleIntersectionPointPlayer(c, d, tile.VerticesArray[3].Position, tile.VerticesArray[4].Position, tile.VerticesArray[5].Position, this, tile);
                if (pointOnTile != null)
                {
                    Position.Y = pointOnTile.Value.Y;
                    return;
                }
            }
        }

        public void SetStartingPosition(Level level)
        {
            if (level.StartingTile != null)
            {
                // As on resurrection, the tile is known before the first move reads it.
                this.TileStandingOn = level.StartingTile;
                this.SetPosition(level.StartingTile);
            }
            else
            {
                // Without a starting tile, the position and TileStandingOn stay unchanged and only
                // an error is printed.
                LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.MissingStartingTileData);
            }
        }

        public void UpdateAnimationPlayer(GameTime gameTime)
        {
            // Update the animation when not in pause mode
            if (this.ScreenManager.CurrentScreen != Screens.Screens.PauseScreen)
            {
                this.UpdateAnimation(gameTime, _level.LevelKind, this.IsRunningBoostActive, true);
            }
        }
        /// <summary>
        /// Set when the player steps on a finish tile, or on pause input in a cut scene. This class
        /// only sets the flag; it does not act on it.
        /// </summary>
        public bool PostponedEndLevel { get; set; }

        /// <summary>
        /// Runs once per frame with the current input states and the frame's step amount. Order:
        /// movement by level kind, info key, attacks and idle animation, jump physics or jump
        /// start, god-mode key, pause, height floor, camera request, footstep sounds, backwards
        /// limit, and finally the saved input states. Cut scenes skip everything before the pause
        /// check.
        /// </summary>
        public void ProcessInput(KeyboardState keyState, GamePadState pad, float amount, Level level, Camera cam, GameLogic gameLogic, GamePadState virtualPad, GraphicsDevice device)
        {
            // Collects whether anything moved, so that PersistedBetweenLevels.UpdateCameraPosition
            // is raised once at the end.
            bool updateCamera = false;
            // Any non-zero step forces a camera update. This happens before the attack check below
            // can zero the amount.
            if (amount != 0) PersistedBetweenLevels.ForceUpdateCamera = true;
            // Cleared on every call. Only the movement branches set it again, and footstep sounds
            // depend on it.
            this.IsMoving = false;

            // Attack input stops movement for this call. Because && binds tighter than ||, the
            // amount > 0 test belongs only to the virtual X button; every other attack input
            // zeroes the amount regardless. Either way no movement follows, since all movement
            // needs a positive amount.
            if (keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)
                || pad.IsButtonDown(Buttons.RightTrigger) ||
                (virtualPad.IsButtonDown(Buttons.X)) && amount > 0)
                amount = 0;


            // Cut scenes take no movement, attack or jump input.
            if (_level.LevelKind != LevelKind.CutScene)
            {
                // Movement needs a positive step. When an attack has zeroed the amount, no branch
                // below moves the player.
                if (amount > 0)
                {
                    // Autorun levels always run forward at normal or boosted speed. A and D only
                    // steer, by shifting Z and swinging the camera.
                    if (_level.LevelKind == LevelKind.Autorun)
                    {
                        this.SetAnimation(AnimationKinds.Run);

                        PersistedBetweenLevels.IsFixupCameraActive = true;
                        updateCamera = true;
                        PersistedBetweenLevels.ForceUpdateCamera = true;
                        this.IsMoving = true;

                        // IsRunningBoostActive is switched on by the speed pickup in ProcessItem.
                        if (this.IsRunningBoostActive)
                        {
                            MoveForward(amount * Settings.AutorunSettings.AutorunSpeedBoostModifier, level, cam);
                        }
                        else
                        {
                            MoveForward(amount * Settings.AutorunSettings.AutorunSpeedNormalModifier, level, cam);
                        }

                        // Steering left only counts without W or S. On the virtual D-pad, Left
                        // must be pressed alone, not together with Up or Down.
                        if ((keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f || (virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadDown)))
                            && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                        {
                            // The camera yaw swings by 0.3 times the amount per call, but not past
                            // -1.348 on this side. Steering right uses -1.8 as its limit.
                            if (cam.LeftrightRot < -1.348f)
                            {
                            	cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            // Autorun steering changes Z directly instead of going through
                            // MoveForward, so no tile lookup or block check applies to this
                            // sideways shift.
                            this.Position.Z -= amount * Settings.AutorunSettings.AutorunTurnSpeedModifier;

                            this.SetFacing(PlayerFacing.AheadLeft);
                        }
                        else if ((keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f || (virtualPad.IsButtonDown(Buttons.DPadRight) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadDown)))
                            && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                        {
                            if (cam.LeftrightRot > -1.8f)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }

                            this.SetFacing(PlayerFacing.AheadRight);

                            this.Position.Z += amount * Settings.AutorunSettings.AutorunTurnSpeedModifier;
                        }
                        else
                        {
                            // Without steering, the yaw eases back to -1.574. Values strictly
                            // between -1.600 and -1.550 snap to it; others move 0.3 times the
                            // amount toward it. Example: -1.40 with amount 0.1 becomes -1.43.
                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.550)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.600)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {
                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }
                            SetFacing(PlayerFacing.Ahead);
                        }
                    }
                    else if (level.LevelKind == LevelKind.Regular)
                    {
                        // W alone, with no attack and no A or D, runs ahead at full step.
                        if ((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f || (virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadRight)))
                            && !keyState.IsKeyDown(Keys.Q) && !pad.IsButtonDown(Buttons.X) &&
                           !keyState.IsKeyDown(Keys.A) && !(pad.ThumbSticks.Left.X < -0.1f) &&
                           !keyState.IsKeyDown(Keys.D) && !(pad.ThumbSticks.Left.X > 0.1f))
                        {
                            // The same yaw recentring as in autorun, repeated in every branch that
                            // faces ahead or back.
                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.550)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.600)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {
                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            this.SetFacing(PlayerFacing.Ahead);
                            this.SetAnimation(AnimationKinds.Run);
                            MoveForward(amount, level, cam);
                            updateCamera = true;
                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            this.IsMoving = true;
                        }
                        else if ((keyState.IsKeyDown(Keys.S) ||
                            pad.ThumbSticks.Left.Y < -0.1f || (virtualPad.IsButtonDown(Buttons.DPadDown) && !virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadRight)))
                            && !keyState.IsKeyDown(Keys.Q) && !pad.IsButtonDown(Buttons.X) &&
                            !keyState.IsKeyDown(Keys.A) && !(pad.ThumbSticks.Left.X < -0.1f) &&
                            !keyState.IsKeyDown(Keys.D) && !(pad.ThumbSticks.Left.X > 0.1f))
                        {
                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.55)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.6)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {
                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            // Back facing still calls MoveForward, but with a negative amount.
                            // MoveForward's backwards limit and its camera-distance check both
                            // test for that sign.
                            this.SetFacing(PlayerFacing.Back);
                            this.SetAnimation(AnimationKinds.Run);
                            MoveForward(-amount, level, cam);
                            updateCamera = true;
                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            this.IsMoving = true;
                        }
                        else if ((keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f || (virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadDown)))
                            && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                        {
                            if (!keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                            {
                                SetAnimation(AnimationKinds.Run);
                            }

                            // Side movement swings the camera yaw toward its side limit instead of
                            // recentring it.
                            if (cam.LeftrightRot < -1.348f)
                            {
                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            // On phones this branch leaves IsMoving false and does not set the
                            // camera flags, so no footstep sound is requested while moving left
                            // there.
                            if (!Settings.IsPhone)
                            {
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                            }

                            updateCamera = true;

                            this.SetFacing(PlayerFacing.Left);
                            // Sideways facings still move through MoveForward, which steps along
                            // the rotated facing direction, here at 90 percent speed.
                            MoveForward(amount * MoveLeftRightModifier, level, cam);
                        }
                        else if ((keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f || (virtualPad.IsButtonDown(Buttons.DPadRight) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadDown)))
                            && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                        {
                            if (!keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                            {
                                SetAnimation(AnimationKinds.Run);
                            }

                            if (cam.LeftrightRot > -1.8f)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }

                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            updateCamera = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;

                            this.SetFacing(PlayerFacing.Right);
                            MoveForward(amount * MoveLeftRightModifier, level, cam);
                        }
                        else if ((virtualPad.IsButtonDown(Buttons.DPadUp) && virtualPad.IsButtonDown(Buttons.DPadLeft))
                          || ((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f)))
                        {
                            // Diagonals recentre the yaw like straight movement and use the full
                            // step.
                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.550)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.600)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {

                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            SetAnimation(AnimationKinds.Run);

                            updateCamera = true;
                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;

                            this.SetFacing(PlayerFacing.AheadLeft);
                            MoveForward(amount, level, cam);
                        }
                        else if ((virtualPad.IsButtonDown(Buttons.DPadRight) && virtualPad.IsButtonDown(Buttons.DPadUp))
                          || ((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f)))
                        {

                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.550)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.600)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {

                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            SetAnimation(AnimationKinds.Run);

                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            updateCamera = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;

                            this.SetFacing(PlayerFacing.AheadRight);
                            MoveForward(amount, level, cam);
                        }
                        else if ((virtualPad.IsButtonDown(Buttons.DPadDown) && virtualPad.IsButtonDown(Buttons.DPadLeft))
                          || ((keyState.IsKeyDown(Keys.S) || pad.ThumbSticks.Left.Y < -0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f)))
                        {

                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.550)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.600)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {

                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            SetAnimation(AnimationKinds.Run);

                            updateCamera = true;
                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;

                            this.SetFacing(PlayerFacing.BackLeft);
                            // Back diagonals move with a negative amount, so the backwards limit
                            // and the camera check in MoveForward apply to them too.
                            MoveForward(-amount, level, cam);
                        }
                        else if ((virtualPad.IsButtonDown(Buttons.DPadDown) && virtualPad.IsButtonDown(Buttons.DPadRight))
                          || ((keyState.IsKeyDown(Keys.S) || pad.ThumbSticks.Left.Y < -0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f)))
                        {

                            if (cam.LeftrightRot > -1.574 && cam.LeftrightRot < -1.550)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot < -1.574 && cam.LeftrightRot > -1.600)
                            {
                                cam.LeftrightRot = -1.574f;
                            }

                            if (cam.LeftrightRot > -1.574)
                            {
                                cam.LeftrightRot -= amount * 2 * 0.150f;
                            }
                            else if (cam.LeftrightRot < -1.574)
                            {

                                cam.LeftrightRot += amount * 2 * 0.150f;
                            }

                            SetAnimation(AnimationKinds.Run);

                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            updateCamera = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;

                            this.SetFacing(PlayerFacing.BackRight);
                            MoveForward(-amount, level, cam);
                        }

                    }
                    else if (level.LevelKind == LevelKind.Boss)
                    {
                        // The angular step per call is amount times 0.5 times backwardsSpeed, and
                        // is further multiplied by 1.2 for plain A or D.
                        float speedDivide = 0.5f;
                        float backwardsSpeed = 1f;
                        // On level 11, angular speed grows as the radius shrinks: 1 at radius 7.15
                        // and 2 at 2.32. Example: radius 4.735 gives 1.5.
                        if (level.Metadata.LevelId == 11)
                        {
                            backwardsSpeed = 2f - (((_radius - 2.32f) / (7.15f - 2.32f)));
                        }

                        // Angle and rotation are changed on local copies and committed together
                        // after the new position is computed.
                        double movementAround = MovementAround;
                        float customRotation = CustomRotation;

                        // The copy keeps the current Y, so boss movement only ever rewrites X and
                        // Z.
                        var lastPosition = new Vector3(this.Position.X, this.Position.Y, this.Position.Z);
                        LevelTile lastMovedOnTile = null;

                        if ((keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f || (virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadDown)))
                            && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                        {
                            if (!keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                            {
                                SetAnimation(AnimationKinds.Run);
                            }

                            this.SetFacing(PlayerFacing.Back);
                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            updateCamera = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;
                            this.MovingRightBoss = false;

                            // A turns the angle down. The position below is taken from the
                            // MovementAround property, which still holds the angle from before
                            // this change. The new angle therefore shows up in the position on the
                            // next call.
                            movementAround -= amount * speedDivide * backwardsSpeed * 1.2f;
                            customRotation -= amount * speedDivide * backwardsSpeed * 1.2f;

                            // Polar to world: X = r·cos(angle) + center X and Z = -(r·sin(angle) +
                            // center Z); the minus sign matches the negated grid Z. Example:
                            // radius 6.5, angle 0 and center (20, y, 10) give X 26.5 and Z -10.
                            lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);

                            lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                            // The camera sits at the same angle on _radiusCamera and keeps its
                            // desired height.
                            cam.CameraPosition = new Vector3(
                                (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                cam.CameraPositionDesired.Y,
                                -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                        }
                        else if ((keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f || (virtualPad.IsButtonDown(Buttons.DPadRight) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadDown)))
                            && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                        {
                            if (!keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0.1f) && !keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < -0.1f))
                            {

                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Ahead);
                            }

                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            updateCamera = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.IsMoving = true;
                            this.MovingRightBoss = true;

                            movementAround += amount * speedDivide * backwardsSpeed * 1.2f;
                            customRotation += amount * speedDivide * backwardsSpeed * 1.2f;

                            lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);

                            lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                            cam.CameraPosition = new Vector3(
                                (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                cam.CameraPositionDesired.Y,
                                -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                        }

                        // Level 11 also lets W and S change the radius. W pulls inward by 2.5
                        // times the amount, down to 2.32; S pushes outward, up to 7.15. The
                        // diagonals combine that with an angle change that lacks the 1.2 factor.
                        if (level.Metadata.LevelId == 11)
                        {
                            if ((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f || (virtualPad.IsButtonDown(Buttons.DPadUp) && !virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadRight)))
                                && !keyState.IsKeyDown(Keys.Q) && !pad.IsButtonDown(Buttons.X) &&
                                !keyState.IsKeyDown(Keys.A) && !(pad.ThumbSticks.Left.X < -0.1f) &&
                                !keyState.IsKeyDown(Keys.D) && !(pad.ThumbSticks.Left.X > 0.1f))
                            {

                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Left);
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                updateCamera = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                                this.MovingRightBoss = true;

                                _radius -= amount * 2.5f;

                                if (_radius < 2.32f)
                                {
                                    _radius = 2.32f;
                                }

                                _radiusCamera = _radius + _radiusCameraDistance;

                                lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                                lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                                cam.CameraPosition = new Vector3(
                                    (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                    cam.CameraPositionDesired.Y,
                                    -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                            }
                            else if ((keyState.IsKeyDown(Keys.S) || pad.ThumbSticks.Left.Y < -0.1f || (virtualPad.IsButtonDown(Buttons.DPadDown) && !virtualPad.IsButtonDown(Buttons.DPadLeft) && !virtualPad.IsButtonDown(Buttons.DPadRight)))
                                && !keyState.IsKeyDown(Keys.Q) && !pad.IsButtonDown(Buttons.X) &&
                                !keyState.IsKeyDown(Keys.A) && !(pad.ThumbSticks.Left.X < -0.1f) &&
                                !keyState.IsKeyDown(Keys.D) && !(pad.ThumbSticks.Left.X > 0.1f))
                            {
                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Right);
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                updateCamera = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                                this.MovingRightBoss = true;
                                _radius += amount * 2.5f;

                                if (_radius > 7.15f)
                                {
                                    _radius = 7.15f;
                                }

                                _radiusCamera = _radius + _radiusCameraDistance;

                                lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                                lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                                cam.CameraPosition = new Vector3(
                                    (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                    cam.CameraPositionDesired.Y,
                                    -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                            }
                            else if ((virtualPad.IsButtonDown(Buttons.DPadRight) && virtualPad.IsButtonDown(Buttons.DPadUp))
                        || ((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f)))
                            {
                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Ahead);
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                updateCamera = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                                this.MovingRightBoss = true;

                                movementAround += amount * speedDivide * backwardsSpeed;
                                customRotation += amount * speedDivide * backwardsSpeed;

                                _radius -= amount * 2.5f;

                                if (_radius < 2.32f)
                                {
                                    _radius = 2.32f;
                                }

                                _radiusCamera = _radius + _radiusCameraDistance;

                                lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                                lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);
                                
                                cam.CameraPosition = new Vector3(
                                    (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                    cam.CameraPositionDesired.Y,
                                    -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                            }
                            else if ((virtualPad.IsButtonDown(Buttons.DPadLeft) && virtualPad.IsButtonDown(Buttons.DPadUp))
                          || ((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f)))
                            {
                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Back);
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                updateCamera = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                                this.MovingRightBoss = false;

                                movementAround -= amount * speedDivide * backwardsSpeed;
                                customRotation -= amount * speedDivide * backwardsSpeed;

                                _radius -= amount * 2.5f;

                                if (_radius < 2.32f)
                                {
                                    _radius = 2.32f;
                                }

                                _radiusCamera = _radius + _radiusCameraDistance;

                                lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                                lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                                cam.CameraPosition = new Vector3(
                                    (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                   cam.CameraPositionDesired.Y,
                                    -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                            }
                            else if ((virtualPad.IsButtonDown(Buttons.DPadLeft) && virtualPad.IsButtonDown(Buttons.DPadDown))
                          || ((keyState.IsKeyDown(Keys.S) || pad.ThumbSticks.Left.Y < -0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f)))
                            {
                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Back);
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                updateCamera = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                                this.MovingRightBoss = false;

                                movementAround -= amount * speedDivide * backwardsSpeed;
                                customRotation -= amount * speedDivide * backwardsSpeed;

                                _radius += amount * 2.5f;

                                if (_radius > 7.15f)
                                {
                                    _radius = 7.15f;
                                }

                                _radiusCamera = _radius + _radiusCameraDistance;

                                lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                                lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                                cam.CameraPosition = new Vector3(
                                    (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                    cam.CameraPositionDesired.Y,
                                    -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                            }
                            else if ((virtualPad.IsButtonDown(Buttons.DPadDown) && virtualPad.IsButtonDown(Buttons.DPadRight))
                          || ((keyState.IsKeyDown(Keys.S) || pad.ThumbSticks.Left.Y < -0.1f) && !(keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X)) && (keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f)))
                            {
                                SetAnimation(AnimationKinds.Run);
                                this.SetFacing(PlayerFacing.Ahead);
                                PersistedBetweenLevels.IsFixupCameraActive = true;
                                updateCamera = true;
                                PersistedBetweenLevels.ForceUpdateCamera = true;
                                this.IsMoving = true;
                                this.MovingRightBoss = true;

                                movementAround += amount * speedDivide * backwardsSpeed;
                                customRotation += amount * speedDivide * backwardsSpeed;

                                _radius += amount * 2.5f;

                                if (_radius > 7.15f)
                                {
                                    _radius = 7.15f;
                                }

                                _radiusCamera = _radius + _radiusCameraDistance;

                                lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                                lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);
                                
                                cam.CameraPosition = new Vector3(
                                    (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                    cam.CameraPositionDesired.Y,
                                    -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));
                            }

                        }

                        // A forced update repositions player and camera once from the stored angle
                        // and radius, even with no input, and then clears the request.
                        if (this.RequiresCameraForcedUpdate)
                        {
                            PersistedBetweenLevels.IsFixupCameraActive = true;
                            updateCamera = true;
                            PersistedBetweenLevels.ForceUpdateCamera = true;
                            this.MovingRightBoss = true;
                            lastPosition.X = (float)(_radius * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X);
                            lastPosition.Z = -(float)(_radius * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z);

                            cam.CameraPosition = new Vector3(
                                (float)(_radiusCamera * Math.Cos(MovementAround) + BossController.Instance.BossLevelCenter.X),
                                cam.CameraPositionDesired.Y,
                                -(float)(_radiusCamera * Math.Sin(MovementAround) + BossController.Instance.BossLevelCenter.Z));

                            this.RequiresCameraForcedUpdate = false;
                        }

                        // Grid cell from world position: the floor of X and the negated ceiling of
                        // Z. Example: (26.5, y, -10.3) gives X 26 and Z 10.
                        float newX = (float)Math.Floor(lastPosition.X);
                        float newZ = (float)-Math.Ceiling(lastPosition.Z);
                        lastMovedOnTile = level.FindTile(newX, newZ, null, false);

                        // Committed only now, so the next call computes its position from these
                        // values.
                        this.MovementAround = movementAround;
                        this.CustomRotation = customRotation;

                        this.Position = lastPosition;
                        // The tile under the new point replaces TileStandingOn on every boss call,
                        // whether the player moved or not.
                        this.TileStandingOn = lastMovedOnTile;

                        // Standing on a crate-made jumping place keeps the player at height 1 or
                        // above.
                        if (this.IsStandingOnJumpingPlace && this.TileStandingOn.IsJumpingPlaceDueToCrate && this.Position.Y < 1)
                        {
                            this.Position.Y = 1;
                        }
                    }

                }


                // E or either Y button shows the life and diamond counters and logs memory use
                // together with the tile and doodad draw counts.
                if (keyState.IsKeyDown(Keys.E) || pad.IsButtonDown(Buttons.Y) || virtualPad.IsButtonDown(Buttons.Y))
                {
                    ShowLifesDiamondsOnInterface(true);
                    GameConsole.Instance.WriteLine(PhoneHelpersLibrary.Instance.GetCurrentMemoryUsage() + " Tiles=" + gameLogic.TilesDrewNumber + " Doods=" + gameLogic.DoodadsDrewNumber);
                }

                // Autorun levels have no attacks and no idle animation switching.
                if (level.LevelKind != LevelKind.Autorun)
                {
                    if (keyState.IsKeyDown(Keys.Q) || pad.IsButtonDown(Buttons.X) ||
                        pad.IsButtonDown(Buttons.RightTrigger) ||
                        (virtualPad.IsButtonDown(Buttons.X)))
                    {
                        // A new attack starts only when no attack animation is running, so holding
                        // the button does not restart one. Random.Next(1, 4) yields 1, 2 or 3 and
                        // picks one of the three attacks.
                        if (this.CurrentAnimation != AnimationKinds.Attack1 && this.CurrentAnimation != AnimationKinds.Attack2 && this.CurrentAnimation != AnimationKinds.Attack3)
                        {
                            var r = _random.Next(1, 4);
                            if (r == 1)
                            {
                                SetAnimation(AnimationKinds.Attack1);
                            }
                            else if (r == 2)
                            {
                                SetAnimation(AnimationKinds.Attack2);
                            }
                            else if (r == 3)
                            {
                                SetAnimation(AnimationKinds.Attack3);
                            }

                            // Crate targets come from the candidate list filled by the last item
                            // and crate collision scan.
                            ProcessAttack(level, gameLogic.DoodEnemyIndexes);
                            InvokeLeavesFalling(gameLogic);
                            // The attack sound is not restarted while it is still playing.
                            if (!AudioManager.IsPlayed(SoundActionItem.BPlayerAttack))
                            {
                                AudioManager.Play3DSound(SoundActionItem.BPlayerAttack, this);
                            }
                        }

                    }

                    // Idle check: no movement, jump or attack input at all. The stick Y test here
                    // treats any non-zero value as input, which is stricter than the 0.1 dead zone
                    // used for movement.
                    if (!keyState.IsKeyDown(Keys.S) && !(pad.ThumbSticks.Left.Y < 0) && !virtualPad.IsButtonDown(Buttons.DPadDown) && !keyState.IsKeyDown(Keys.W) && !(pad.ThumbSticks.Left.Y > 0) && !virtualPad.IsButtonDown(Buttons.DPadUp) && !keyState.IsKeyDown(Keys.Space) && !pad.IsButtonDown(Buttons.A) &&
                       !virtualPad.IsButtonDown(Buttons.A) &&
                       !keyState.IsKeyDown(Keys.Q) && !pad.IsButtonDown(Buttons.X) &&
                       !keyState.IsKeyDown(Keys.A) && !(pad.ThumbSticks.Left.X < -0.1f) &&
                       !virtualPad.IsButtonDown(Buttons.DPadLeft) &&
                       !keyState.IsKeyDown(Keys.D) && !(pad.ThumbSticks.Left.X > 0.1f) &&
                       !virtualPad.IsButtonDown(Buttons.DPadRight))
                    {
                        if (!((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f) && (keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f)) &&
                        !((keyState.IsKeyDown(Keys.W) || pad.ThumbSticks.Left.Y > 0.1f) && (keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f)) &&
                        !((keyState.IsKeyDown(Keys.S)|| pad.ThumbSticks.Left.Y < -0.1f) && (keyState.IsKeyDown(Keys.A) || pad.ThumbSticks.Left.X < -0.1f)) &&
                        !((keyState.IsKeyDown(Keys.S) || pad.ThumbSticks.Left.Y < -0.1f) && (keyState.IsKeyDown(Keys.D) || pad.ThumbSticks.Left.X > 0.1f)))
                        {
                            // An attack animation runs on until its current time passes one less
                            // than its upper animation bound; only then can an idle animation take
                            // over.
                            if (!((CurrentAnimation == AnimationKinds.Attack1) && (Model.currentTime <= GetUpperAnimationBound(CurrentAnimation) - 1)) &&
                            !((CurrentAnimation == AnimationKinds.Attack2) && (Model.currentTime <= GetUpperAnimationBound(CurrentAnimation) - 1)) &&
                            !((CurrentAnimation == AnimationKinds.Attack3) && (Model.currentTime <= GetUpperAnimationBound(CurrentAnimation) - 1)))
                            {
                                // An idle animation is chosen only when neither idle animation is
                                // already playing, so the pick happens once per idle stretch.
                                // Next(0, 3) == 2 gives StandCombined one time in three; otherwise
                                // Stand3 is used.
                                if (level.LevelKind != LevelKind.Autorun && this.CurrentAnimation != AnimationKinds.StandCombined
                                  && this.CurrentAnimation != AnimationKinds.Stand3)
                                {
                                    if (_random.Next(0, 3) == 2)
                                        SetAnimation(AnimationKinds.StandCombined);
                                    else
                                    {
                                        SetAnimation(AnimationKinds.Stand3);
                                    }
                                }
                            }
                        }
                    }
                }

                // Jump physics step. It runs on every call while IsJumping is set, independent of
                // movement input.
                if (IsJumping)
                {
                    if (_jumpUp)
                    {
                        // Rising adds JumpSpeed per call until the apex check below.
                        this.Position.Y += JumpSpeed;
                    }
                    else
                    {
                        if (this.TileStandingOn != null)
                        {
                            // moves down if player is on normal tile level
                            if (this.Position.Y - JumpSpeed < this.TileStandingOn.AverageY - 0.1f)
                            {
                                // If the next step would drop below the tile's average height
                                // minus 0.1, the jump ends at average height plus 0.1 with a
                                // splash and a footstep. Example: average 2 and Y 1.95 give 1.89 <
                                // 1.9, so Y becomes 2.1.
                                this.Position.Y = this.TileStandingOn.AverageY + 0.1f;
                                this.IsJumping = false;
                                this.JumpPosition = 0;
                                gameLogic.PlayerJumpSplash = true;
                                PlayMovementSound();
                            }
                            else if (((!this.TileStandingOn.IsJumpingPlace)
                                && (!this.TileStandingOn.IsJumpingPlaceDueToCrate)) ||
                                (this.Position.Y >= this.TileStandingOn.OrgPositionY + 1))
                            {
                                // Otherwise the fall continues, except over a jumping place while
                                // the player is still lower than one unit above the tile's
                                // original height; there Y is held.
                                this.Position.Y -= JumpSpeed;
                            }
                        }

                    }

                    bool landedOnJumpingPlace = false;

                    if (TileStandingOn != null)
                    {

                        // Over a jumping place, once the player is more than one unit from the
                        // jump start height, it counts as a landing there. A crate-made place puts
                        // the player one unit above the highest bound crate and ends the jump.
                        // Example: crates at Y 0 and 1 give Y 2.
                        if (TileStandingOn.IsJumpingPlaceDueToCrate || TileStandingOn.IsJumpingPlace)
                        {
                            if (Math.Abs(this.Position.Y - this.JumpStartPositionY) > 1)
                            {
                                if (TileStandingOn.IsJumpingPlaceDueToCrate)
                                {
                                    this.Position.Y = TileStandingOn.CratesBoundToTile.Max(c => c.Position.Y) + 1;
                                    this.IsJumping = false;
                                    this.JumpPosition = 0;
                                }

                                this.IsStandingOnJumpingPlace = true;

                                updateCamera = true;
                                landedOnJumpingPlace = true;
                            }
                        }
                    }

                    // Without such a landing, moving more than one unit from the start turns the
                    // rise into a fall. With no tile under the player, a zero-length MoveForward
                    // looks one up again.
                    if (!landedOnJumpingPlace)
                    {
                        if (Math.Abs(this.Position.Y - this.JumpStartPositionY) > 1)
                        {
                            this._jumpUp = false;
                        }
                        else if (TileStandingOn == null)
                        {
                            this.MoveForward(0, level, cam);
                        }
                    }

                    // Falling below the start height ends the jump at the start height. This is
                    // how a jump landing back on its own ground level finishes.
                    if ((this.Position.Y - this.JumpStartPositionY < 0) && this.IsJumping)
                    {
                        this.Position.Y = this.JumpStartPositionY;
                        this.IsJumping = false;
                        this.JumpPosition = 0;
                        gameLogic.PlayerJumpSplash = true;
                        PlayMovementSound();
                    }

                    // JumpPosition is the height above the start, capped at 1. Reaching the cap
                    // also starts the fall, so a normal jump peaks one unit up.
                    JumpPosition = Math.Abs(this.Position.Y - this.JumpStartPositionY);

                    if (JumpPosition > 1)
                    {
                        JumpPosition = 1;
                        this._jumpUp = false;
                    }
                }
                else
                {
                    // Space or either A button starts a jump from the current height, clears the
                    // high-point flag and shakes nearby leaves.
                    if (keyState.IsKeyDown(Keys.Space) || pad.IsButtonDown(Buttons.A) || virtualPad.IsButtonDown(Buttons.A))
                    {
                        IsJumping = true;
                        this.JumpStartPositionY = this.Position.Y;
                        _jumpUp = true;
                        this._jumpFromHighPoint = false;

                        this.SetAnimation(AnimationKinds.JumpUp);
                        PlayMovementSound();
                        gameLogic.PlayerJumpSplash = true;

                        PersistedBetweenLevels.IsFixupCameraActive = true;
                        InvokeLeavesFalling(gameLogic);
                    }

                    // When the player is idle on the ground, FixJumpLanding re-snaps the height to
                    // the cached tile and may request a camera update.
                    updateCamera = FixJumpLanding(level, cam, updateCamera);
                }


                if (virtualPad.IsButtonDown(Buttons.B))
                {
                    CheatIsGod = true;
                }
            }

            // Pause is edge-triggered: virtual Start or Escape counts only if it was up on the
            // previous call. In a cut scene it ends the scene through PostponedEndLevel instead of
            // opening the pause menu.
            if ((virtualPad.IsButtonDown(Buttons.Start) && _oldGamePadState.IsButtonUp(Buttons.Start) || (keyState.IsKeyDown(Keys.Escape) && _oldKeyboardState.IsKeyUp(Keys.Escape))))
            {
                if (_level.LevelKind == LevelKind.CutScene)
                {
                    this.PostponedEndLevel = true;
                }
                else
                {
                    ShowPauseMenu(device);
                }
            }

            // Keeps the player from going below the level's minimal height, in every level kind.
            if (this.Position.Y < level.MinimalLevelY)
            {
                this.Position.Y = level.MinimalLevelY;
            }


            if (this._jumpFromHighPoint)
            {
                updateCamera = true;
            }

            if (updateCamera)
            {
                PersistedBetweenLevels.UpdateCameraPosition = true;
            }


            // Footsteps while moving on a tile and not jumping. The two tests split tiles exactly:
            // the first covers ordinary ground off a jumping place, the second covers floating
            // ground or a jumping place. So one sound request is made per call.
            if (Settings.IsSoundEnabled)
            {
                if (this.IsMoving && !this.IsJumping && !this.IsStandingOnJumpingPlace)
                {
                    if (TileStandingOn != null)
                    {
                        if (!TileStandingOn.IsFloatingGround)
                        {
                            PlayMovementSound();
                        }

                    }
                }

                if (this.IsMoving && !this.IsJumping)
                {
                    if (TileStandingOn != null)
                    {
                        if (this.TileStandingOn.IsFloatingGround || this.IsStandingOnJumpingPlace)
                        {
                            PlayMovementSound();
                        }

                    }
                }

            }

            // An X of exactly 0 also counts as unset, so on such a call the limit is seeded again
            // from the current X.
            if (_maxBackwardsPositionX == 0)
            {
                _maxBackwardsPositionX = this.Position.X;
            }

            // The limit only advances while the player is not facing back. Example: reaching X 30
            // sets it to 26; walking back then stops once X is at or below 26.
            if (!IsPlayerFacingBack())
            {
                if (this.Position.X - 4 > _maxBackwardsPositionX)
                {
                    _maxBackwardsPositionX = this.Position.X - 4;
                }

            }

            // Saved last, so the next call can tell a new press from a held one.
            _oldKeyboardState = keyState;
            _oldGamePadState = virtualPad;
        }

        private bool IsPlayerFacingBack()
        {
            if (this.PlayerFacing == PlayerFacing.Back || this.PlayerFacing == PlayerFacing.BackLeft || this.PlayerFacing == PlayerFacing.BackRight)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Poses the model once before the first frame: NoAnimation is set and a single animation
        /// update runs with an empty GameTime.
        /// </summary>
        public void MakePlayerAppearOnStart()
        {
            this.SetAnimation(AnimationKinds.NoAnimation);
            this.UpdateAnimationPlayer(new GameTime());
        }

        /// <summary>
        /// Player box for death places and the debug drawing. It stays at its default until
        /// UpdateBoundingBox has run.
        /// </summary>
        public BoundingBox BoundingBox
        {
            get { return _boundingBox; }
        }

        /// <summary>
        /// Opening pause stops the level timer, whose elapsed time ProcessEndLevel later records as
        /// the level time.
        /// </summary>
        public void ShowPauseMenu(GraphicsDevice device)
        {
            this._level.Timer.Stop();
            this.ScreenManager.CurrentScreen = Screens.Screens.PauseScreen;
            this.ScreenManager.AddScreen(new PauseMenuScreen(device), PlayerIndex.One);
        }

        /// <summary>
        /// Only diamond pickups raise it. MoveToCheckPoint sets it back to the count stored with
        /// the checkpoint.
        /// </summary>
        public int DiamondCount { get; private set; }

        /// <summary>
        /// Starts at 3, is capped at 9 by life pickups, and drops once per death. Reaching -1 means
        /// game over.
        /// </summary>
        public int LifeCount { get; private set; }

        public bool ShowDiamondsInterface { get; set; }

        public bool ShowLifesInterface { get; set; }

        /// <summary>
        /// Raised on a change so that the interface can refresh its display timers; this class only
        /// sets them.
        /// </summary>
        public bool UpdateDiamondsInterfaceTime { get; set; }

        public bool UpdateLifesInterfaceTime { get; set; }

        public bool UpdateCheckPointInfoInterfaceTime { get; set; }

        private bool _hasShield = false;
        /// <summary>
        /// Setting true shows the shield fully opaque and clears its fade end time to
        /// DateTime.MinValue. Setting false schedules the fade to end two seconds later. Shield
        /// must be assigned before this is set.
        /// </summary>
        public bool HasShield
        {
            get
            {
                return _hasShield;
            }
            set
            {
                _hasShield = value;
                if (_hasShield)
                {
                    this.Shield.TransparencyEndTime = new DateTime();
                    this.Shield.Transparency = 1f;
                    this.Shield.IsVisible = true;
                }
                else
                {
                    this.Shield.TransparencyEndTime = DateTime.Now + TimeSpan.FromMilliseconds(2000);
                }
            }
        }
        public Shield Shield { get; set; }

        public bool UserInputEnabled { get; set; }

        /// <summary>
        /// Set to two seconds after the last life is lost. The game-over screen is shown by code
        /// that reads this value.
        /// </summary>
        public DateTime? ShowGameOverScreenTime { get; set; }

        private bool _isDead = false;
        /// <summary>
        /// Acts only on a change, so repeated death reports within one life cost only one life.
        /// Starting from three lives, the fourth death reaches -1; that stops the timer, hides the
        /// counters and schedules game over. On a real phone the death position is also sent in the
        /// background.
        /// </summary>
        public bool IsDead
        {
            get
            {
                return _isDead;
            }

            set
            {
                if (_isDead != value)
                {
                    _isDead = value;

                    if (value)
                    {
                        this.LifeCount--;

                        if (LifeCount == -1)
                        {
                            this._level.Timer.Stop();
                            ShowLifesDiamondsOnInterface(false);

                            ShowGameOverScreenTime = DateTime.Now.AddMilliseconds(2000);
                        }

                        if (value && Settings.IsRealPhone)
                        {
                            // The profile is read on the calling thread. The upload task is not
                            // awaited, so gameplay continues without waiting for it.
                            ProfileInformationLocal infoProfile = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
                            Task.Factory.StartNew(async () =>
                            {
                                await DeathRepository.Instance.CreateRecord(new DeathInformation()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    CreateDate = DateTime.UtcNow,
                                    LevelId = this._level.Metadata.LevelId,
                                    X = Position.X,
                                    Y = Position.Y,
                                    Z = Position.Z,
                                    ProfileGuid = infoProfile != null ? infoProfile.ProfileGuid : String.Empty
                                });
                            });
                        }
                    }
                }
            }
        }

        public DateTime? DeathAnimationStarted { get; set; }

        public DateTime? DeathAnimationWillEnd { get; set; }

        public DateTime? TimeToAllowUserInput { get; set; }

        /// <summary>
        /// Game logic used for pickup and crate achievements and for tile cleanup at checkpoints.
        /// It must be assigned before those can happen.
        /// </summary>
        public GameLogic GameLogic { get; set; }

        BoundingBox _boundingBox;

        public ScreenManager ScreenManager { get; set; }

        public int? CurrentSectorId { get; set; }

        public Sector CurrentSector { get; set; }

        /// <summary>
        /// Without a current sector, water and skybox are drawn and aggressive billboarding is off.
        /// </summary>
        public bool DrawWaterSector
        {
            get
            {
                return CurrentSector == null || CurrentSector.HasWater;
            }
        }

        public bool DrawSkyboxSector
        {
            get
            {
                return CurrentSector == null || CurrentSector.HasSkybox;
            }
        }

        public bool IsAggresiveBillboardingEnabled
        {
            get
            {
                return CurrentSector != null && CurrentSector.HasAggresiveBillBoardingEnabled;
            }
        }

        private bool _isRunningBoostActive = false;
        /// <summary>
        /// Setting true starts or restarts a boost window of AutorunSpeedBoostTime milliseconds
        /// from now; setting false clears the end time.
        /// </summary>
        public bool IsRunningBoostActive
        {
            get
            {
                return _isRunningBoostActive;
            }
            set
            {
                _isRunningBoostActive = value;

                if (_isRunningBoostActive)
                {
                    this.RunningBoostEndTime = DateTime.Now + TimeSpan.FromMilliseconds((double)Settings.AutorunSettings.AutorunSpeedBoostTime);
                }
                else
                {
                    this.RunningBoostEndTime = default(DateTime?);
                }
            }
        }

        private bool _isJumpBoostActive = false;
        /// <summary>
        /// Setting true records a target height of the current Y plus the autorun jump boost;
        /// setting false clears it.
        /// </summary>
        public bool IsJumpBoostActive
        {
            get
            {
                return _isJumpBoostActive;
            }
            set
            {
                _isJumpBoostActive = value;

                if (_isJumpBoostActive)
                {
                    this.JumpBoostY = Position.Y + Settings.AutorunSettings.AutorunJumpBoost;
                }
                else
                {
                    this.JumpBoostY = default(float?);
                }
            }
        }

        public DateTime? RunningBoostEndTime { get; set; }

        public float? JumpBoostY { get; set; }

        public EnemyLifeBarSystem EnemyLifeBarSystem { get; set; }

        /// <summary>
        /// Crates within two units in X found by the last collision scan. ProcessAttackOnCrates
        /// only considers these, so an attack sees the crates near the position where the player
        /// last moved.
        /// </summary>
        private List<BonusCrate> _crateCollisionCandidates;
        /// <summary>
        /// Runs the item and crate scan only when the position has changed since the last scan,
        /// which keeps a standing player from rescanning every frame.
        /// </summary>
        public void CheckForCollistionsWithItemsCrates(Level level, Graphics.ParticlesManager particlesManager)
        {
            if (_lastPosition != this.Position)
            {
                CollisionsWithItemsCrates(level, particlesManager);
                _lastPosition = this.Position;
            }

        }

        /// <summary>
        /// Collects active items and crates within two units of the player in X. The loop stops at
        /// the first active object beyond X + 2, which relies on ItemsCrates being in ascending X
        /// order.
        /// </summary>
        private void CollisionsWithItemsCrates(Level level, Graphics.ParticlesManager particlesManager)
        {
            _crateCollisionCandidates = new List<BonusCrate>();

            List<Item> items = new List<Item>();
            foreach (var o in level.ItemsCrates)
            {
                if (o.IsActive && o.Position.X > this.Position.X - 2f)
                {
                    if (o.Position.X < this.Position.X + 2f)
                    {
                        if (o is Item)
                        {
                            items.Add(o as Item);
                        }
                        else if (o is BonusCrate)
                        {
                            _crateCollisionCandidates.Add(o as BonusCrate);
                        }
                    }
                    else
                    {
                        break; // CAUSES ISSUES WITH ITEMS  THAT ARE NOT "SORTED" BY X
                    }
                }
            }

            // Pickup box: 0.4 wide in X and Z, reaching from 0.2 below the feet to 1 above.
            // Example: at (10, 2, -5) it spans (9.8, 1.8, -5.2) to (10.2, 3, -4.8).
            var min = new Vector3(this.Position.X - 0.2f, this.Position.Y - 0.2f, this.Position.Z - 0.2f);
            var max = new Vector3(this.Position.X + 0.2f, this.Position.Y + 1f, this.Position.Z + 0.2f);

            BoundingBox boundingBox = new BoundingBox(min, max);

            foreach (Item item in items)
            {


                if (item != null)
                {
                    Item itemCandidate = item;

                    if (itemCandidate.IsActive == true && boundingBox.Intersects(itemCandidate.BoundingSphere))
                    {
                        // The item's effect is applied before the item is deactivated.
                        ProcessItem(itemCandidate);

                        itemCandidate.IsActive = false;
                        itemCandidate.AreParticlesSpawned = false;

                        // Spawned items leave the list for good. Placed items stay in it,
                        // inactive, so that a checkpoint respawn can reactivate them.
                        if (itemCandidate.IsSpawned)
                        {
                            level.ItemsCrates.Remove(itemCandidate);
                        }

                        // Collected items are timestamped and added to the level's disappear list.
                        itemCandidate.RemovedTime = DateTime.Now;
                        level.ItemsToDisappear.Add(itemCandidate);

                        // Some levels track pickups for level-specific achievements through
                        // GameLogic.
                        if (level.Metadata.LevelId == 3)
                        {
                            GameLogic.ProcessMageDimensionAchievement(itemCandidate);

                        }
                        else if (level.Metadata.LevelId == 5)
                        {
                            GameLogic.ProcessRockyPassageAchievement(itemCandidate);
                        }
                        else if (level.Metadata.LevelId == 7)
                        {
                            GameLogic.ProcessDesertAchievement(itemCandidate);
                        }

                        // Particles matching the item kind are spawned at its position, and tiles
                        // and objects are flagged for a refresh.
                        particlesManager.Add(itemCandidate.Position, particlesManager.GetProperParticlesKind(itemCandidate));

                        GameLogic.ForceTilesObjectsUpdate = true;
                    }
                }
            }
        }

        /// <summary>
        /// Diamonds count up without a limit. Lives go up to 9, but the life display is refreshed
        /// even at the cap. Speed and jump pickups switch on the matching boosts, whose setters
        /// record an end time or a target height.
        /// </summary>
        private void ProcessItem(Item item)
        {
            if (item.ItemKind == ItemKind.diamond)
            {
                DiamondCount++;
                UpdateDiamondsInterfaceTime = true;
                ShowDiamondsInterface = true;

                if (!AudioManager.IsPlayed(SoundActionItem.BPlayerGetDiamond))
                {
                    AudioManager.Play3DSound(SoundActionItem.BPlayerGetDiamond, this);
                }
            }
            else if (item.ItemKind == ItemKind.life)
            {
                if (LifeCount < 9)
                {
                    LifeCount++;
                }
                UpdateLifesInterfaceTime = true;
                ShowLifesInterface = true;

                if (!AudioManager.IsPlayed(SoundActionItem.BPlayerGetItem))
                {
                    AudioManager.Play3DSound(SoundActionItem.BPlayerGetItem, this);
                }
            }
            else if (item.ItemKind == ItemKind.special_speed)
            {
                IsRunningBoostActive = true;
            }
            else if (item.ItemKind == ItemKind.special_jump)
            {
                IsJumpBoostActive = true;
            }

            GameConsole.Instance.WriteLine("Intersected with " + item.ItemKind.ToString() + " x=" + item.Position.X + " y=" + item.Position.Y + " z=" + item.Position.Z + "Lifes=" + LifeCount + " Gems=" + DiamondCount);
        }

        /// <summary>
        /// Regular levels resolve hits locally, first against crates and then against enemies.
        /// Every other level kind passes the attack to the boss controller. Autorun and cut-scene
        /// input never attack, so in practice that means boss levels.
        /// </summary>
        private void ProcessAttack(Level level, List<int> doodIndexes)
        {
            if (level.LevelKind == LevelKind.Regular)
            {
                ProcessAttackOnCrates(level);
                ProcessAttackOnEnemies(level, doodIndexes);
                return;
            }

            BossController.Instance.ProcessPlayerAttack();
        }

        /// <summary>
        /// The indexes come from the game logic and point into level.Doodads. Only enemies that are
        /// not immortal are tested.
        /// </summary>
        private void ProcessAttackOnEnemies(Level level, List<int> doodIndexes)
        {
            if (doodIndexes != null && doodIndexes.Count > 0)
            {
                foreach (int doodIndex in doodIndexes)
                {
                    Doodad doodad = level.Doodads[doodIndex];
                    if (doodad.IsEnemy)
                    {
                        if (!doodad.EnemyLogics.IsImmortal)
                        {
                            ProcessAttackOnEnemy(level, doodad);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the attack area from the facing, comparing exact RotationQuaternion.Y values. In
        /// the -90 orientation, 0 reaches up to 3 units toward +X; -0.3 toward +X and +Z; 0.7
        /// toward -Z; 0.3 toward +X and -Z; -0.7 toward +Z. Any other value hits nothing.
        /// </summary>
        private void ProcessAttackOnEnemy(Level level, Doodad dood)
        {
            if (this.CustomRotation == _customRotationMinus90)
            {
                if (this.RotationQuaternion.Y == 0)
                {
                    if (dood.Position.X - this.Position.X >= 0 && dood.Position.X - this.Position.X <= 3
                      && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
                else if (this.RotationQuaternion.Y == -0.3f)
                {
                    if (dood.Position.X - this.Position.X >= 0 && dood.Position.X - this.Position.X <= 3
                        && dood.Position.Z - this.Position.Z >= 0 && dood.Position.Z - this.Position.Z <= 3
                        && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
                else if (this.RotationQuaternion.Y == 0.7f)
                {
                    if (this.Position.Z - dood.Position.Z >= 0 && this.Position.Z - dood.Position.Z <= 3 && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
                else if (this.RotationQuaternion.Y == 0.3f)
                {
                    if (dood.Position.X - this.Position.X >= 0 && dood.Position.X - this.Position.X <= 3
                        && this.Position.Z - dood.Position.Z >= 0 && this.Position.Z - dood.Position.Z <= 3
                        && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
                else if (this.RotationQuaternion.Y == -0.7f)
                {
                    if (dood.Position.Z - this.Position.Z >= 0 && dood.Position.Z - this.Position.Z <= 3 && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
            }
            else
            {
                // In the other orientation, a Y within ±0.2 reaches toward -X, -0.3 toward -X and
                // -Z, and 0.3 toward -X and +Z.
                if (this.RotationQuaternion.Y >= -0.2f && this.RotationQuaternion.Y <= 0.2f)
                {
                    if (this.Position.X - dood.Position.X >= 0 && this.Position.X - dood.Position.X <= 3 && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
                else if (this.RotationQuaternion.Y == -0.3f)
                {
                    if (this.Position.X - dood.Position.X >= 0 && this.Position.X - dood.Position.X <= 3
                      && this.Position.Z - dood.Position.Z >= 0 && this.Position.Z - dood.Position.Z <= 3
                      && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
                else if (this.RotationQuaternion.Y == 0.3f)
                {
                    if (this.Position.X - dood.Position.X >= 0 && this.Position.X - dood.Position.X <= 3
                      && dood.Position.Z - this.Position.Z >= 0 && dood.Position.Z - this.Position.Z <= 3
                      && IsValidAttackDistanceEnemy(dood))
                    {
                        ProcessAttackedEnemy(dood, level);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the largest component of the Vector3AbsDistance result, minus the enemy's radius,
        /// so bigger enemies can be hit from farther away. The first allowed movement axis picks
        /// the limit. Example: components 1.5, 0.2, 0.3 and radius 0.5 give 1.0. That fails the
        /// still-enemy limit of 0.7 but passes the X-moving limit of 1.2 with a zero offset.
        /// </summary>
        private bool IsValidAttackDistanceEnemy(Doodad enemy)
        {
            var val = LibraryOthers.Vector3AbsDistance(this.Position, enemy.Position);
            float max = Single.MinValue;
            if (val.X > max)
            {
                max = val.X;
            }

            if (val.Y > max)
            {
                max = val.Y;
            }

            if (val.Z > max)
            {
                max = val.Z;
            }

            max -= enemy.BoundingSphereRadiusReal;

            if (enemy.MoveAllowed.X)
            {
                GameConsole.Instance.WriteLine("Attack enemy (moves in X) OK if " + max + "<=" + ValidAttackDistanceEnemyMoveX);
                return max <= ValidAttackDistanceEnemyMoveX + enemy.EnemyLogics.EnemyDistanceHelper.MovingX;
            }

            if (enemy.MoveAllowed.Y)
            {
                GameConsole.Instance.WriteLine("Attack enemy (moves in Y) OK if " + max + "<=" + ValidAttackDistanceEnemyMoveY);
                return max <= ValidAttackDistanceEnemyMoveY + enemy.EnemyLogics.EnemyDistanceHelper.MovingY;
            }

            if (enemy.MoveAllowed.Z)
            {
                GameConsole.Instance.WriteLine("Attack enemy OK if " + max + "<=" + ValidAttackDistanceEnemy);
                return max <= ValidAttackDistanceEnemy + enemy.EnemyLogics.EnemyDistanceHelper.MovingZ;
            }

            GameConsole.Instance.WriteLine("Attack enemy OK if " + max + "<=" + ValidAttackDistanceEnemy);
            return max <= ValidAttackDistanceEnemy;
        }

        /// <summary>
        /// Marks the enemy as hit and queues it on the level. Health is not changed here; the log
        /// shows one point less than the current health.
        /// </summary>
        private void ProcessAttackedEnemy(Doodad dood, Level level)
        {
            // The level's attacked list is created on first use.
            if (level.AttackedEnemies == null)
            {
                level.AttackedEnemies = new List<Doodad>();
            }

            dood.EnemyLogics.AttackedTime = DateTime.Now;
            dood.EnemyLogics.BlinkAttacked = true;

            level.AttackedEnemies.Add(dood);
            GameConsole.Instance.WriteLine(dood.ModelName + " id=" + dood.Index + " was attacked, hp=" + (dood.EnemyLogics.CurrentHealthPoints - 1) + " / " + dood.EnemyLogics.MaxHealthPoints + " .");
        }

        /// <summary>
        /// A crate qualifies when it is within 0.5 in height, its bound tile is next to
        /// TileStandingOn in the facing direction, and IsValidAttackDistance passes. The candidates
        /// come from the last collision scan.
        /// </summary>
        private void ProcessAttackOnCrates(Level level)
        {
            if (this._crateCollisionCandidates != null && this._crateCollisionCandidates.Count > 0)
            {
                foreach (BonusCrate crateCollisionCandidate in this._crateCollisionCandidates)
                {
                    if (IsOnLevelWithPlayer(crateCollisionCandidate.Position.Y))
                    {
                        if (this.CustomRotation == _customRotationMinus90)
                        {
                            if (this.RotationQuaternion.Y == 0)
                            {
                                // Facing +X in the -90 orientation: the crate tile is one X ahead
                                // and up to one Z to either side. The crate tile's Z plus the
                                // player's negative world Z must also be under 1.75 in size.
                                // Example: crate tile Z 5 and player Z -4.5 give 0.5.
                                if ((crateCollisionCandidate.TileBoundToCrate.X - this.TileStandingOn.X) == 1 && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1 || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1)
                                    && Math.Abs(crateCollisionCandidate.TileBoundToCrate.Z + this.Position.Z) < 1.75)
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 1");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                            else if (this.RotationQuaternion.Y == -0.3f)
                            {
                                // Diagonal facings accept the tile one X ahead on the player's Z
                                // or the diagonal neighbour, or the side neighbour on that
                                // diagonal's side.
                                if ((crateCollisionCandidate.TileBoundToCrate.X - this.TileStandingOn.X) == 1 && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1)
                                  )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 2a");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                                else if (crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1)
                                )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 2b");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                            else if (this.RotationQuaternion.Y == 0.7f)
                            {
                                if ((crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1) &&
                                  (crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X - 1 || crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X || crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X + 1))
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 4");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }

                            }
                            else if (this.RotationQuaternion.Y == 0.3f)
                            {
                                if ((crateCollisionCandidate.TileBoundToCrate.X - this.TileStandingOn.X) == 1 && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1)
                                  )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 3a");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                                else if (crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1)
                                )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 3b");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                            else if (this.RotationQuaternion.Y == -0.7f)
                            {
                                if (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1 &&
                                  (crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X - 1 || crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X || crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X + 1)
                                  )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 5");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The other orientation mirrors these rules toward -X.
                            if (this.RotationQuaternion.Y == 0)
                            {
                                if ((crateCollisionCandidate.TileBoundToCrate.X - this.TileStandingOn.X) == -1 && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1 || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1)
                                    && Math.Abs(crateCollisionCandidate.TileBoundToCrate.Z + this.Position.Z) > -1.75)
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 1 (+90)");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                            else if (this.RotationQuaternion.Y == -0.3f)
                            {
                                if ((crateCollisionCandidate.TileBoundToCrate.X - this.TileStandingOn.X) == -1 && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1))
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 2a (+90)");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                                else if (crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1)
                                )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 2b (+90)");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                            else if (this.RotationQuaternion.Y == 0.3f)
                            {
                                if ((crateCollisionCandidate.TileBoundToCrate.X - this.TileStandingOn.X) == -1 && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z || crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z + 1)
                                  )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 2a (+90)");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                                else if (crateCollisionCandidate.TileBoundToCrate.X == this.TileStandingOn.X && (crateCollisionCandidate.TileBoundToCrate.Z == this.TileStandingOn.Z - 1)
                                )
                                {
                                    GameConsole.Instance.WriteLine("Crate hit case 2b (+90)");
                                    if (IsValidAttackDistance(crateCollisionCandidate.Position))
                                    {
                                        this.ProcessAttackedCrate(crateCollisionCandidate, level);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The largest per-axis distance must be at most 0.9, after taking one unit off Z when
        /// facing Right, or off X when facing Back. Example facing Right with components 0.5, 0,
        /// 1.6: Z becomes 0.6, the maximum is 0.6, and the crate is hit.
        /// </summary>
        private bool IsValidAttackDistance(Vector3 objPosition)
        {
            var val = LibraryOthers.Vector3AbsDistance(this.Position, objPosition);
            float max = Single.MinValue;

            if (PlayerFacing == PlayerFacing.Right)
            {
                val.Z--;
            }
            else if (PlayerFacing == PlayerFacing.Back)
            {
                val.X--;
            }

            if (val.X > max)
            {
                max = val.X;
            }

            if (val.Y > max)
            {
                max = val.Y;
            }

            if (val.Z > max)
            {
                max = val.Z;
            }

            GameConsole.Instance.WriteLine(val.X + " " + val.Z);
            return max <= ValidAttackDistanceCrate;
        }

        /// <summary>
        /// Inactive crates are ignored, so a broken crate cannot be hit again. A hit is timestamped
        /// and queued on the level. On Android it also counts toward the crate achievement, with an
        /// extra check on level 4. The crush sound plays unless it is already playing.
        /// </summary>
        private void ProcessAttackedCrate(BonusCrate crateCollisionCandidate, Level level)
        {
            if (crateCollisionCandidate.IsActive)
            {
                if (level.AttackedCrates == null)
                {
                    level.AttackedCrates = new List<BonusCrate>();
                }

                crateCollisionCandidate.AttackedTime = DateTime.Now;
                level.AttackedCrates.Add(crateCollisionCandidate);

                if (Settings.PhoneType == PhoneType.Android)
                {
                    PhoneAchievements.Instance.IncrementAchievement("ACHIEVEMENT_ID_CRATE_BREAKING", 1);

                    if (level.Metadata.LevelId == 4)
                    {
                        GameLogic.ProcessMesosoicParkAchievement(crateCollisionCandidate);
                    }
                }

                if (!this.AudioManager.IsPlayed(SoundActionItem.BPlayerCrushCrate))
                {
                    this.AudioManager.Play3DSound(SoundActionItem.BPlayerCrushCrate, this);
                }
            }
        }

        /// <summary>
        /// Inclusive half-unit tolerance: a crate at Y 2.5 counts for a player at Y 2.
        /// </summary>
        private bool IsOnLevelWithPlayer(float y)
        {
            return Math.Abs(this.Position.Y - y) <= 0.5;
        }

        /// <summary>
        /// Position at the last item and crate scan; it starts at the zero vector.
        /// </summary>
        private Vector3 _lastPosition;
        /// <summary>
        /// Transforms every model vertex by the world matrix from the last draw and takes their
        /// bounds, then shrinks X and Z by 0.3 on each side. The enemy box keeps the full minimum X
        /// and takes 0.6 off the maximum X. Example: raw X from 9.5 to 10.5 gives 9.8 to 10.2 for
        /// the main box and 9.5 to 9.9 for the enemy box.
        /// </summary>
        public void UpdateBoundingBox()
        {
            MilkshapeModel milkModel = this.Model;
            Matrix milkWorldMatrix = this.WorldMatrix;
            if (milkModel != null)
            {
                var boxMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var boxMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                foreach (MilkshapeVertex v in this.Model.Vertices)
                {
                    var p = Vector3.Transform(new Vector3(v.vertex[0], v.vertex[1], v.vertex[2]), milkWorldMatrix);
                    boxMin = Vector3.Min(boxMin, p);
                    boxMax = Vector3.Max(boxMax, p);
                }

                float deltaX = 0.3f;
                float deltaZ = 0.3f;

                var min = new Vector3(boxMin.X + deltaX, boxMin.Y, boxMin.Z + deltaZ);
                var max = new Vector3(boxMax.X - deltaX, boxMax.Y, boxMax.Z - deltaZ);

                _boundingBox = new BoundingBox(min, max);

                var min2 = new Vector3(boxMin.X, boxMin.Y, boxMin.Z + deltaZ);
                var max2 = new Vector3(boxMax.X - 2 * deltaX, boxMax.Y, boxMax.Z - deltaZ);
                _boundingBoxEnemiesCollission = new BoundingBox(min2, max2);
            }
        }

        /// <summary>
        /// Clearing _bboxEffect makes DrawBoundingBox rebuild its geometry from the current box on
        /// its next call. The player dies on any death place that extends past the player's X and
        /// intersects the box. Further hits in the same call change nothing, since IsDead acts only
        /// on a change.
        /// </summary>
        public void CheckForCollistionsWithDeathPlaces(Level level)
        {
            _bboxEffect = null;
            foreach (DeathPlace deathPlace in level.DeathPlaces)
            {
                if (deathPlace.GetMaximumX() > Position.X && _boundingBox.Intersects(deathPlace.BoundingBox))
                {
                    PlayerDie();
                }

            }
        }

        /// <summary>
        /// The player dies on touching an active enemy's collision box, unless that enemy is being
        /// attacked (its AttackedTime is not the default); the loop stops after the first contact.
        /// The level-5 achievement is unlocked after PlayerDie whatever it decided, including when
        /// a shield or god mode prevented the death.
        /// </summary>
        public void CheckForCollistionsWithEnemies(Level level, List<int> doodIndexes)
        {
            foreach (int doodIndex in doodIndexes)
            {
                Doodad doodad = level.Doodads[doodIndex];

                if (doodad.IsEnemy && doodad.IsActive)
                {
                    if (doodad.EnemyLogics.BoundingBoxCollision != null)
                    {
                        if (this._boundingBoxEnemiesCollission.Intersects(doodad.EnemyLogics.BoundingBoxCollision.Value))
                        {
                            if (doodad.EnemyLogics.AttackedTime == new DateTime())
                            {
                                this.PlayerDie(doodad);

                                if (level.Metadata.LevelId == 5)
                                {
                                    if (doodad.EditorId == 240)
                                    {
                                        PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_WHAT_A_RESISTANCE");
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void ShowLifesDiamondsOnInterface(bool show)
        {
            this.ShowDiamondsInterface = show;
            this.ShowLifesInterface = show;
        }

        /// <summary>
        /// God mode ignores the call. With a shield, touching a mortal enemy hits that enemy and
        /// uses up the shield. Death places, a null enemy or an immortal enemy still kill through
        /// the shield.
        /// </summary>
        public void PlayerDie(Doodad dood = null)
        {
            if (!CheatIsGod)
            {
                if (!this.HasShield)
                {
                    GameConsole.Instance.WriteLine("Player death");
                    IsDead = true;
                    this.CheckAchievementRequirements(dood);
                    ShowLifesDiamondsOnInterface(true);
                }
                else
                {
                    if (dood != null && !dood.EnemyLogics.IsImmortal)
                    {
                        ProcessAttackedEnemy(dood, _level);
                        HasShield = false;
                    }
                    else
                    {
                        GameConsole.Instance.WriteLine("Player death");
                        IsDead = true;
                        CheckAchievementRequirements(dood);
                        ShowLifesDiamondsOnInterface(true);
                    }
                }
            }
        }

        /// <summary>
        /// On level 3, dying to a doodad whose model name is fist disables that level's
        /// achievement.
        /// </summary>
        private void CheckAchievementRequirements(Doodad dood)
        {
            if (this._level.Metadata.LevelId == 3)
            {
                if (dood != null)
                {
                    if (dood.ModelName == "fist")
                    {
                        this.GameLogic.DisableMageDimensionAchievement();
                    }
                }
            }
        }

        /// <summary>
        /// Respawns at the last checkpoint and rolls the level back in this order: count the death
        /// and clear jump state; drop spawned items; restore diamonds; reactivate items and crates
        /// and rebind crates to tiles; revive and heal enemies; move player and camera; reset the
        /// backwards limit; grant a shield after repeated deaths; reset lifebars and blocked tiles;
        /// cache the tile.
        /// </summary>
        public void MoveToCheckPoint()
        {
            LastCheckPointVisited.TimesDied++;
            this.IsJumping = false;
            this.JumpBoostY = default(float?);
            this.JumpPosition = 0;
            this.JumpStartPositionY = 0;

            // Spawned items are removed outright. The snapshot restore below only reactivates
            // existing inactive objects.
            _level.ItemsCrates.RemoveAll(o => o is Item && ((Item)o).IsSpawned);

            // Diamonds picked up since the checkpoint are lost.
            DiamondCount = LastCheckPointVisited.DiamondCount;

            ProcessRemovedItems();

            if (Settings.PhoneType == PhoneType.Android)
            {
                // On Android an exception makes it retry once. A second failure is only logged.
                ReboundRemovedItemsCratesAndroid();
            }
            else
            {
                ReboundRemovedItemsCrates();
            }

            ProcessRemovedEnemies();
            ProcessInjuredEnemies();

            // The checkpoint stores a tile index into level.Tiles.
            TileStandingOn = _level.Tiles[LastCheckPointVisited.TileIndex];
            SetPosition(TileStandingOn);

            // Both the current and desired camera positions are set 0.25 above the player, so the
            // camera starts there.
            Vector3 pos = new Vector3(Position.X, Position.Y + 0.25f, Position.Z);
            _camera.CameraPosition = pos;
            _camera.CameraPositionDesired = pos;

            // The backwards limit restarts at the checkpoint's X.
            _maxBackwardsPositionX = this.Position.X;

            // TimesDied was increased above, so the shield comes on the second and later respawns
            // at this checkpoint, and only on regular levels.
            if (LastCheckPointVisited.TimesDied >= 2)
            {
                if (this._level.LevelKind == LevelKind.Regular)
                {
                    ReceiveShield();
                }
            }

            ResetEnemyLifebars();

            if (EnemyLifeBarSystem != null)
            {
                EnemyLifeBarSystem.ResetAfterPlayerRespawn();
            }

            _level.RestoreBlockedFrom();

            // A zero-length MoveForward now re-snaps on the checkpoint tile rather than on the
            // tile where the player died.
            _lastMovedOnTile = TileStandingOn;
        }

        /// <summary>
        /// Restores full health to every enemy, hurt or not.
        /// </summary>
        private void ProcessInjuredEnemies()
        {
            foreach (Doodad doodad in _level.Doodads)
            {
                if (doodad.IsEnemy)
                {
                    doodad.EnemyLogics.CurrentHealthPoints = doodad.EnemyLogics.MaxHealthPoints;
                }
            }
        }

        private void ResetEnemyLifebars()
        {
            foreach (Doodad doodad in _level.Doodads)
            {
                if (doodad.IsEnemy)
                {
                    doodad.EnemyLogics.IsLifeBarSpawned = false;
                }
            }
        }

        private void ReceiveShield()
        {
            this.HasShield = true;
        }

        /// <summary>
        /// Revives inactive enemies that appear in the checkpoint snapshot under the same EditorId.
        /// Inactive enemies without an entry stay gone.
        /// </summary>
        private void ProcessRemovedEnemies()
        {
            foreach (var dood in _level.Doodads)
            {
                if (dood.IsEnemy)
                {
                    if (!dood.IsActive)
                    {
                        if (LastCheckPointVisited.EnemiesSimplifieds.Any(es => es.EditorId == dood.EditorId))
                        {
                            dood.RestoreEnemyFromSimplified(LastCheckPointVisited.EnemiesSimplifieds.First(es => es.EditorId == dood.EditorId));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each snapshot entry, restores the first inactive item or crate with the same
        /// EditorId and a matching kind. Active objects and objects without an entry are left
        /// alone.
        /// </summary>
        private void ProcessRemovedItems()
        {
            foreach (CrateItemSimplified itemsCrateSimplified in LastCheckPointVisited.ItemsCratesSimplifieds)
            {
                ICrateItem crateToRestore = _level.ItemsCrates.Where(x => x.IsActive == false).FirstOrDefault(ic => ic.EditorId == itemsCrateSimplified.EditorId && CheckType(itemsCrateSimplified, ic));
                if (crateToRestore != null)
                {
                    crateToRestore.SetFromCheckPoint(itemsCrateSimplified);
                }
            }
        }

        /// <summary>
        /// For each tile with crates, restores the tile from its stored copy. Then, for every crate
        /// id recorded for the tile that is no longer bound, it reactivates that crate at its
        /// original position, clears its scraps flag, moves the crates still bound back to their
        /// original positions and binds the crate again. Tiles whose CratesBoundToTile is null get
        /// no rebinding.
        /// </summary>
        private void ReboundRemovedItemsCrates()
        {
            if (this._level.TilesWithCratesIndexes != null)
            {
                foreach (int tileIndex in this._level.TilesWithCratesIndexes)
                {
                    LevelTile tile = this._level.Tiles[tileIndex];
                    if (tile != null)
                    {
                        this._level.Tiles[tileIndex].RestoreTileFromSimplified();
                        foreach (int crateId in tile.LevelTileSimplified.CrateBoundEditorId)
                        {
                            if (tile.CratesBoundToTile != null)
                            {
                                if (!tile.CratesBoundToTile.Any(x => x.EditorId == crateId)) // NOT ALREADY BOUND
                                {

                                    var crateToBind = _level.ItemsCrates.Find(x => x.EditorId == crateId);
                                    if (crateToBind != null)
                                    {
                                        crateToBind.IsActive = true;
                                        crateToBind.Position = crateToBind.OrgPosition;
                                        (crateToBind as BonusCrate).ScrapsProduced = false;

                                        foreach (var crateBound in tile.CratesBoundToTile)
                                        {
                                            crateBound.Position = crateBound.OrgPosition;
                                        }

                                        tile.CratesBoundToTile.Add(crateToBind as BonusCrate);
                                    }
                                    else
                                    {
                                        GameConsole.Instance.WriteLine("ERROR ReboundRemovedItemsCrates - CRATE NULL");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        GameConsole.Instance.WriteLine("ERROR ReboundRemovedItemsCrates 2 - CRATE NULL");
                    }

                }
            }
        }

        /// <summary>
        /// A second run skips crates that the first run already bound, because the
        /// not-already-bound check excludes them.
        /// </summary>
        private void ReboundRemovedItemsCratesAndroid()
        {
            try
            {
                ReboundRemovedItemsCrates();
            }
            catch (Exception)
            {
                GameConsole.Instance.WriteLine("ERROR ReboundRemovedItemsCrates FIX");
                try
                {
                    ReboundRemovedItemsCrates();
                }
                catch (Exception)
                {
                    GameConsole.Instance.WriteLine("ERROR ReboundRemovedItemsCrates FIX");
                }
            }
        }

        /// <summary>
        /// Kinds match only when both are crates or both are items.
        /// </summary>
        private bool CheckType(CrateItemSimplified itemsCrateSimplified, ICrateItem ic)
        {
            if (ic is BonusCrate && itemsCrateSimplified.IsCrate)
            {
                return true;
            }

            if (ic is Item && itemsCrateSimplified.IsItem)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Debug box geometry. It is built once and rebuilt only after
        /// CheckForCollistionsWithDeathPlaces clears _bboxEffect.
        /// </summary>
        private VertexPositionColor[] _bboxNonIndexedCube;
        private BasicEffect _bboxEffect;
        private VertexBuffer _bboxBuffer;

        /// <summary>
        /// Draws _boundingBox as 12 red triangles, two per face, already in world space, so the
        /// world matrix is identity. The vertices are copied from the box when the geometry is
        /// built, so the drawing shows that box until the next rebuild.
        /// </summary>
        public void DrawBoundingBox(GraphicsDevice device, Camera cam)
        {
            if (_bboxEffect == null)
            {
                _bboxEffect = new BasicEffect(device);
                _bboxEffect.VertexColorEnabled = true;
                _bboxEffect.LightingEnabled = false;

                _bboxNonIndexedCube = new VertexPositionColor[36];

                Vector3 min = _boundingBox.Min;
                Vector3 max = _boundingBox.Max;

                Vector3 p00 = new Vector3(min.X, max.Y, max.Z);
                Vector3 p01 = new Vector3(max.X, max.Y, max.Z);
                Vector3 p10 = new Vector3(min.X, min.Y, max.Z);
                Vector3 p11 = new Vector3(max.X, min.Y, max.Z);
                Vector3 p20 = new Vector3(min.X, max.Y, min.Z);
                Vector3 p21 = new Vector3(max.X, max.Y, min.Z);
                Vector3 p30 = new Vector3(min.X, min.Y, min.Z);
                Vector3 p31 = new Vector3(max.X, min.Y, min.Z);

                Color color = Color.Red;

                _bboxNonIndexedCube[0] = new VertexPositionColor(p20, color);
                _bboxNonIndexedCube[1] = new VertexPositionColor(p30, color);
                _bboxNonIndexedCube[2] = new VertexPositionColor(p21, color);
                _bboxNonIndexedCube[3] = new VertexPositionColor(p30, color);
                _bboxNonIndexedCube[4] = new VertexPositionColor(p31, color);
                _bboxNonIndexedCube[5] = new VertexPositionColor(p21, color);
                _bboxNonIndexedCube[6] = new VertexPositionColor(p00, color);
                _bboxNonIndexedCube[7] = new VertexPositionColor(p01, color);
                _bboxNonIndexedCube[8] = new VertexPositionColor(p10, color);
                _bboxNonIndexedCube[9] = new VertexPositionColor(p10, color);
                _bboxNonIndexedCube[10] = new VertexPositionColor(p01, color);
                _bboxNonIndexedCube[11] = new VertexPositionColor(p11, color);
                _bboxNonIndexedCube[12] = new VertexPositionColor(p20, color);
                _bboxNonIndexedCube[13] = new VertexPositionColor(p01, color);
                _bboxNonIndexedCube[14] = new VertexPositionColor(p00, color);
                _bboxNonIndexedCube[15] = new VertexPositionColor(p20, color);
                _bboxNonIndexedCube[16] = new VertexPositionColor(p21, color);
                _bboxNonIndexedCube[17] = new VertexPositionColor(p01, color);
                _bboxNonIndexedCube[18] = new VertexPositionColor(p30, color);
                _bboxNonIndexedCube[19] = new VertexPositionColor(p10, color);
                _bboxNonIndexedCube[20] = new VertexPositionColor(p11, color);
                _bboxNonIndexedCube[21] = new VertexPositionColor(p30, color);
                _bboxNonIndexedCube[22] = new VertexPositionColor(p11, color);
                _bboxNonIndexedCube[23] = new VertexPositionColor(p31, color);
                _bboxNonIndexedCube[24] = new VertexPositionColor(p20, color);
                _bboxNonIndexedCube[25] = new VertexPositionColor(p10, color);
                _bboxNonIndexedCube[26] = new VertexPositionColor(p30, color);
                _bboxNonIndexedCube[27] = new VertexPositionColor(p00, color);
                _bboxNonIndexedCube[28] = new VertexPositionColor(p10, color);
                _bboxNonIndexedCube[29] = new VertexPositionColor(p20, color);
                _bboxNonIndexedCube[30] = new VertexPositionColor(p21, color);
                _bboxNonIndexedCube[31] = new VertexPositionColor(p31, color);
                _bboxNonIndexedCube[32] = new VertexPositionColor(p11, color);
                _bboxNonIndexedCube[33] = new VertexPositionColor(p01, color);
                _bboxNonIndexedCube[34] = new VertexPositionColor(p21, color);
                _bboxNonIndexedCube[35] = new VertexPositionColor(p11, color);

                _bboxBuffer = new VertexBuffer(device, VertexPositionColor.VertexDeclaration, _bboxNonIndexedCube.Length, BufferUsage.WriteOnly);
                _bboxBuffer.SetData(_bboxNonIndexedCube);
            }

            device.SetVertexBuffer(_bboxBuffer);

            _bboxEffect.World = Matrix.Identity;
            _bboxEffect.View = cam.ViewMatrix;
            _bboxEffect.Projection = cam.ProjectionMatrix;

            foreach (var pass in _bboxEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Each pass draws VertexCount / 3, which is 12 triangles, from the 36-vertex list.
                device.DrawPrimitives(PrimitiveType.TriangleList, 0, _bboxBuffer.VertexCount / 3);
            }
        }

        /// <summary>
        /// Handles stepping on a checkpoint tile. The caller ensures CheckPoint is set, and
        /// LastCheckPointVisited must be set as well. A new checkpoint id plays the sound from a
        /// fixed emitter at the player's spot. A different tile also takes a new snapshot and shows
        /// the checkpoint text.
        /// </summary>
        private void ProcessCheckPoint(LevelTile tileStandingOn, Level level)
        {
            if (LastCheckPointVisited.Identifier != tileStandingOn.CheckPoint.Value)
            {
                GameConsole.Instance.WriteLine("CheckPoint " + tileStandingOn.CheckPoint.Value);
                AudioManager.Play3DSound(SoundActionItem.BPlayerCheckpoint, new FakeAudioEmitter(this.Position));

                if (LastCheckPointVisited.TileIndex != tileStandingOn.Index)
                {
                    LastCheckPointVisited = null;
                    LastCheckPointVisited = new CheckPointVisited(tileStandingOn, level, this);
                    this.CheckPointTextSystem.SetActive(this.Position);
                }

                // Runs in a background task: it moves this checkpoint's marker to the disappear
                // list with a timestamp and asks the game logic to clean up tile memory.
                new Task(() =>
                {
                    CheckPointVisualization checkPointVisualizationToRemove = level.CheckPointVisualizations.Find(cp => cp.CheckPointId == tileStandingOn.CheckPoint);
                    if (checkPointVisualizationToRemove != null)
                    {
                        level.CheckPointVisualizations.Remove(checkPointVisualizationToRemove);
                        level.CheckPointVisualizationsToDisappear.Add(checkPointVisualizationToRemove);

                        checkPointVisualizationToRemove.RemovedTime = DateTime.Now;
                    }

                    this.GameLogic.CleanupMemoryTiles(tileStandingOn);
                }).Start();
            }
        }

        /// <summary>
        /// Ends the level once; IsEndLevel blocks repeats. The timer stops, and the profile keeps
        /// the best diamond count for this level and, in campaign mode, the next level. Cut scenes
        /// load the next level directly. Other levels fill in the end stats, upload them on a real
        /// phone, unlock achievements and show the high-score confirmation. After the last campaign
        /// level, the menu and credits load instead.
        /// </summary>
        public void ProcessEndLevel(bool isCampaignMode)
        {
            if (!_level.IsEndLevel)
            {
                AudioManager.Play3DSound(SoundActionItem.BPlayerEndLevel, new FakeAudioEmitter(this.Position));

                _level.IsEndLevel = true;
                this._level.Timer.Stop();

                int currentLevelSequenceNumber = _level.Metadata.LevelSequenceNumber;
                // -1 means no level follows this one.
                int nextLevelId = LevelManager.Instance.GetNextLevelId(currentLevelSequenceNumber);
                if (nextLevelId != -1)
                {
                    // In the warp room, the next level depends on where the player stands.
                    if (_level.Metadata.LevelId == (int)LevelEnum.warpRoom)
                    {
                        nextLevelId = AdjustLevelIdForWarpRoom();
                    }

                    // The profile is read fresh, and its creation time is set to now before
                    // saving.
                    ProfileInformationLocal localInfo = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
                    localInfo.CreateTime = DateTime.Now;

                    if (localInfo.DiamondsPerLevel == null)
                    {
                        localInfo.DiamondsPerLevel = new Dictionary<LevelEnum, int>();
                    }

                    // The first result for a level is stored; after that only a higher diamond
                    // count replaces it.
                    if (!localInfo.DiamondsPerLevel.ContainsKey((LevelEnum)_level.Metadata.LevelId))
                    {
                        localInfo.DiamondsPerLevel.Add((LevelEnum)_level.Metadata.LevelId, this.DiamondCount);
                    }
                    else
                    {
                        int oldDiamondCount = localInfo.DiamondsPerLevel[(LevelEnum)_level.Metadata.LevelId];
                        if (DiamondCount > oldDiamondCount)
                        {
                            localInfo.DiamondsPerLevel[(LevelEnum)_level.Metadata.LevelId] = this.DiamondCount;
                        }
                    }

                    if (isCampaignMode)
                    {
                        // When the next level is cut1, progress is saved as the level after it,
                        // town2, so a resumed campaign does not replay the cut scene.
                        localInfo.CurrentLevelId = (nextLevelId == (int)LevelEnum.cut1 ? (int)LevelEnum.town2 : nextLevelId);
                    }

                    PersistedBetweenLevels.Instance.FileManager.SaveLocalProfileInformation(localInfo);
                    ScreenManager.SetActiveLevel();

                    // For a cut scene, the saved profile is read back to decide what loads next.
                    // If the current level is cut3, the cut1 cut scene loads; any other level id
                    // loads that level as a regular level.
                    if (_level.LevelKind == LevelKind.CutScene)
                    {
                        ScreenManager.RemoveLastScreen();

                        ProfileInformationLocal localInfo2 = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();

                        if (localInfo2 != null)
                        {
                            if (localInfo2.CurrentLevelId == (int)LevelEnum.cut3)
                            {
                                ScreenManager.GamePlayScreen = new GameplayScreen(ScreenManager, LibraryOthers.PrepareCutScenePath(LevelEnum.cut1), LevelKind.CutScene, true);
                            }
                            else
                            {
                                var metadataCurrentLevel = LevelManager.Instance.GetLevelMetadataForLevelId(localInfo2.CurrentLevelId);
                                string nextLevelPath = ScreenManager.LevelData.Find(s => s.Item2.LevelId == metadataCurrentLevel.LevelId).Item1;

                                ScreenManager.BackgroundScreen.StopLogic();
                                ScreenManager.GamePlayScreen = new GameplayScreen(ScreenManager, nextLevelPath, LevelKind.Regular, true);
                            }

                            Screens.LoadingScreen.LoadingScreen.Load(ScreenManager, true, PlayerIndex.One, ScreenManager.GamePlayScreen);
                        }
                    }
                    else
                    {
                        // The level time is the timer's elapsed time. Points are computed from the
                        // time and the diamond count, and the frame-rate figures come from the
                        // interface.
                        _level.EndLevel.Time = TimeSpan.FromMilliseconds(this._level.Timer.ElapsedMilliseconds);
                        _level.EndLevel.Points = LevelManager.Instance.ComputePointsScore(_level, _level.EndLevel.Time, DiamondCount);
                        _level.EndLevel.AverageFps = _interface.AverageFramesPerSecond;
                        _level.EndLevel.MaxFps = _interface.MaxFramesPerSecond;
                        _level.EndLevel.MinFps = _interface.MinFramesPerSecond;

                        if (Settings.IsRealPhone)
                        {
                            // The result upload runs as a background task that is not awaited.
                            Task.Factory.StartNew(async () =>
                            {
                                ProfileInformationLocal infoProfile = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();

                                await EndLevelStatsRepository.Instance.CreateRecord(new Results()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    TimeMiliseconds = this._level.Timer.ElapsedMilliseconds,
                                    Points = _level.EndLevel.Points,
                                    AvgFps = _level.EndLevel.AverageFps,
                                    MinFps = _level.EndLevel.MinFps,
                                    MaxFps = _level.EndLevel.MaxFps,
                                    LevelId = this._level.Metadata.LevelId,
                                    PhoneDeviceManufacturer = Settings.PhoneDeviceManufacturer,
                                    PhoneDeviceName = Settings.PhoneDeviceName,
                                    PhoneType = (int)Settings.PhoneType,
                                    Quality = (int)Settings.PhoneQualityLevel,
                                    ProfileGuid = infoProfile != null ? infoProfile.ProfileGuid : string.Empty,
                                    CreateDate = DateTime.UtcNow,
                                    Diamonds = this.DiamondCount
                                });
                            });
                        }

                        UnlockAchievementForLevel(this._level.Metadata.LevelId);

                        ScreenManager.CurrentScreen = Screens.Screens.HighScoresConfirmation;
                        ScreenManager.AddScreen(new HighScoresConfirmationScreen(isCampaignMode, nextLevelId), PlayerIndex.One);
                    }
                }
                else if (nextLevelId == -1 && isCampaignMode)
                {
                    // The gameplay screen is removed, then the background, main menu and credits
                    // screens are loaded.
                    ScreenManager.RemoveScreen(ScreenManager.GamePlayScreen);

                    Screens.LoadingScreen.LoadingScreen.Load(ScreenManager, true, null, new BackgroundScreen(ScreenManager), new MainMenuScreen(ScreenManager, true), new CreditsScreen(ScreenManager));

                    ScreenManager.GamePlayScreen = null;
                }
            }
        }

        /// <summary>
        /// Maps the listed level ids to achievement ids; other ids unlock none. Finishing level 6
        /// with exactly six lives unlocks an extra achievement.
        /// </summary>
        private void UnlockAchievementForLevel(int levelId)
        {
            string achievementId = string.Empty;

            switch (levelId)
            {
                case 1:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_1";
                    break;
                case 2:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_2";
                    break;
                case 6:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_6";
                    break;
                case 3:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_3";
                    break;
                case 7:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_7";
                    break;
                case 5:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_5";
                    break;
                case 4:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_4";
                    break;
                case 10:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_10";
                    break;

                case 8:
                    achievementId = "ACHIEVEMENT_ID_LEVEL_8";
                    break;
            }

            if (!string.IsNullOrEmpty(achievementId))
            {
                PhoneAchievements.Instance.UnlockAchievement(achievementId);
            }

            if (levelId == 6 && LifeCount == 6)
            {
                PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_MIRACLE_CHECKPOINT");
            }
        }

        /// <summary>
        /// Picks the destination by Z only: strictly between -9 and -4 gives 14, strictly between
        /// -18 and -12 gives 8, anywhere else gives 14. The boxes' X and Y values are not used.
        /// </summary>
        private int AdjustLevelIdForWarpRoom()
        {
            BoundingBox room1Box = new BoundingBox(new Vector3(24, 0, -9), new Vector3(25, 0, -4));
            BoundingBox room2Box = new BoundingBox(new Vector3(24, 0, -18), new Vector3(25, 0, -12));

            if (this.Position.Z > room1Box.Min.Z && this.Position.Z < room1Box.Max.Z)
            {
                return 14;
            }
            else if (this.Position.Z > room2Box.Min.Z && this.Position.Z < room2Box.Max.Z)
            {
                return 8;
            }

            return 14;
        }

        /// <summary>
        /// Shakes leaves from leaf-bearing doodads that are in the game logic's current doodad
        /// index list and closer than 1 by LibraryOthers.MaxDistance. It does nothing if the level
        /// has no leaf doodads or there is no leaf system.
        /// </summary>
        private void InvokeLeavesFalling(GameLogic gameLogic)
        {
            if (this._level.DoodadsWithLeaves != null)
            {
                if (gameLogic.LeafSystem != null)
                {
                    foreach (int doodadIndex in this._level.DoodadsWithLeaves)
                    {
                        if (gameLogic.DoodIndexes.Contains(doodadIndex))
                        {
                            Doodad doodad = this._level.Doodads[doodadIndex];

                            if (LibraryOthers.MaxDistance(doodad.Position, this.Position) < 1f)
                            {
                                gameLogic.LeafSystem.InvokeLeavesFalling(doodad);
                            }
                        }
                    }
                }
            }
        }

        public bool IsJumping { get; set; }

        /// <summary>
        /// Height above JumpStartPositionY, between 0 and 1 during a normal jump. MoveForward may
        /// set it above 1, or below 0, when it turns a height step into a fall.
        /// </summary>
        public float JumpPosition { get; set; }

        public float JumpStartPositionY { get; set; }

        /// <summary>
        /// True while standing on a jumping place. It starts true and is set again whenever the
        /// player lands on one.
        /// </summary>
        public bool IsStandingOnJumpingPlace { get; set; }

        public bool IsMoving { get; set; }

        /// <summary>
        /// When the player is neither jumping nor rising and the height exactly equals the last
        /// jump start, a zero-length move re-snaps to the cached tile and a camera update is
        /// requested. Exact equality holds right after a landing has snapped Y to the start height.
        /// </summary>
        private bool FixJumpLanding(Level level, Camera cam, bool updateCamera)
        {
            if ((!this.IsJumping) && (!this._jumpUp) && (this.JumpStartPositionY == this.Position.Y))
            {
                MoveForward(0, level, cam);
                return true;
            }

            return updateCamera;
        }

        /// <summary>
        /// Returns the height to use after a move. When not jumping, the ground height is used.
        /// During a jump the current height is kept whether the ground is lower or higher; with
        /// higher ground and JumpPosition above 1, the jump is rebased on the ground and starts to
        /// fall.
        /// </summary>
        private float GetPosYJumpAndMove(float tileY, float currY, bool isJumping)
        {
            if (!isJumping)
            {
                return tileY;
            }

            if (tileY > currY)
            {
                if (JumpPosition > 1)
                {
                    JumpStartPositionY = tileY;
                    this._jumpUp = false;
                    return currY;
                }
                else
                {
                    return currY;
                }
            }
            else
            {
                return currY;
            }
        }

        /// <summary>
        /// Keeps the player on a moving platform: an elevator floating tile (speed and distance
        /// above zero) or a doodad-bound tile, unless _treatAsNormalTile is set. When standing, Y
        /// takes the platform height. When jumping, the arc is followed while its height plus 0.3
        /// stays above the platform; otherwise the jump ends on it. Example: start 2, jump position
        /// 0.5, platform 3: 2.8 is not above 3, so the player lands at 3.
        /// </summary>
        public void FixPositionOnFloatingGround(Camera cam, Level level)
        {
            if (this.TileStandingOn != null && !_treatAsNormalTile)
            {
                if ((this.TileStandingOn.IsFloatingGround && this.TileStandingOn.FloatingGroundY != null) || this.TileStandingOn.BoundToDoodad != null)
                {
                    if ((this.TileStandingOn.FloatingGroundElevatorSpeed > 0 && this.TileStandingOn.FloatingGroundElevatorDistance > 0) || this.TileStandingOn.BoundToDoodad != null)
                    {
                        if (this.IsJumping)
                        {
                            if (this.JumpStartPositionY + this.JumpPosition + 0.3f > this.TileStandingOn.FloatingGroundY.Value)
                            {
                                this.Position.Y = this.JumpStartPositionY + this.JumpPosition;
                            }
                            else
                            {
                                this.Position.Y = this.TileStandingOn.FloatingGroundY.Value;
                                this.IsJumping = false;
                                this.JumpPosition = 0;
                            }
                        }
                        else
                        {
                            this.Position.Y = this.TileStandingOn.FloatingGroundY.Value;
                        }

                        // Requested whenever the platform branch runs, since the height may have
                        // changed.
                        PersistedBetweenLevels.UpdateCameraPosition = true;
                    }
                }
            }
        }
        public void WriteToConsolePosition()
        {
             GameConsole.Instance.WriteLine("Player position is x=" + this.Position.X + " y=" + this.Position.Y + " z=" + this.Position.Z);
        }
        /// <summary>
        /// Steps along the facing direction and fixes the height. The step is (2, 0, 0) rotated by
        /// RotationQuaternion, times the amount, the cheat speed and 1.4; amount 0.05 with cheat
        /// speed 1 gives 0.14 units. The target's tile is looked up, and slopes shorten the step.
        /// Finish, jumping-place and crate blocks may stop it, and blocked edges clamp it. The
        /// height then comes from a platform or a downward ray.
        /// </summary>
        private void MoveForward(float amount, Level level, Camera cam, bool omitRotQuaternion = false)
        {
            amount *= PersistedBetweenLevels.Instance.CheatPlayerSpeed;
            Vector3 lastMove = Position;
            Vector3 addVector = Vector3.Zero;

            // The recursive pushes for unwalkable tiles pass true, so the step goes along plain +X
            // regardless of facing.
            if (omitRotQuaternion)
            {
                addVector = new Vector3(2, 0, 0);
            }
            else
            {
                addVector = Vector3.Transform(new Vector3(2, 0, 0), RotationQuaternion);
            }

            amount *= 1.4f;

            // Backward steps stop at or behind the backwards limit unless the level allows
            // backtracking. The check uses the current X, so the last allowed step can end
            // slightly behind the limit.
            if (amount < 0 && this.Position.X <= _maxBackwardsPositionX && !level.AllowBacktracking)
            {
                GameConsole.Instance.WriteLine("Can't move more than " + 4f + " backwards.");
                return;
            }

            Vector3 currentPos = lastMove;
            lastMove += addVector * amount;

            LevelTile tile = null;

            // A zero step re-snaps on the cached tile without a lookup.
            if (amount == 0 && _lastMovedOnTile != null)
            {
                tile = _lastMovedOnTile;
            }
            else
            {
                // Grid cell of the target, computed as in the boss code: floor of X, negated
                // ceiling of Z.
                float x = (float)Math.Floor(lastMove.X);
                float z = (float)-Math.Ceiling(lastMove.Z);

                if (_lastMovedOnTile == null || _lastMovedOnTile.X != x || _lastMovedOnTile.Z != z)
                {
                    tile = level.FindTile(x, z, this);
                    _lastMovedOnTile = tile;
                }
                else
                {
                    tile = _lastMovedOnTile;
                    // The player is still in the same cell on a crate-raised tile and more than
                    // one unit above its average height, so a fall starts.
                    if (tile.IsJumpingPlaceDueToCrate && this.Position.Y > tile.AverageY + 1)
                    {
                        this._jumpUp = false;
                        this.IsJumping = true;
                    }
                }
            }

            // No tile at the target means no move.
            if (tile == null) return;

            //adjust speed for mountains
            if (!IsJumping && !tile.IsFloatingGround)
            {
                // Ground steps are shortened by the slope factor (1, 0.8, 0.6 or 0.4); jumps and
                // floating ground keep full speed. The tile found from the full-length step stays
                // in use for the shortened one.
                amount *= AdjustSpeedForGroundHeight(tile, addVector, amount);
            }

            lastMove = currentPos + addVector * amount;

            // A finish tile only raises PostponedEndLevel; the move itself continues.
            if (level.FinishTiles.Contains(tile))
            {
                this.PostponedEndLevel = true;
            }

            if (!Settings.IsPhone && tile.IsSampleTexture && !Settings.AreSampleTilesVisibleOnPc)
            {
                GameConsole.Instance.WriteLine("WALKING ON SAMPLE TILE!");
            }

            var rayOrigin = new Vector3(lastMove.X, int.MaxValue, lastMove.Z);
            var rayDirection = new Vector3(0, -1, 0);

            // A backward step is refused if its target X minus 2.2 would fall below the camera's
            // X.
            if (amount < 0 && lastMove.X - 2.2f < cam.CameraPosition.X)
            {
                return;
            }

            if (tile == null) return;

            // Raised jumping-place tiles can only be entered while jumping or from another jumping
            // place. Crate-blocked tiles are left to the next checks.
            if (tile.IsJumpingPlace && !IsJumping && !this.IsStandingOnJumpingPlace && !tile.IsBlockedByCrate)
            {
                return;
            }

            // Crate-blocked tiles let the player in only above their unblock level. Example: an
            // unblock level of 1 refuses a player at Y 0.5 and admits one at 1.2. Without an
            // unblock level the tile is never entered.
            if (tile.IsBlockedByCrate && tile.UnblockLevel != null && tile.UnblockLevel >= this.Position.Y)
            {
                return;
            }
            else if (tile.IsBlockedByCrate && tile.UnblockLevel == null)
            {
                return;
            }

            // On a crate-made jumping place, the target keeps a height of at least 1.
            if ((this.IsStandingOnJumpingPlace) && (this.TileStandingOn.IsJumpingPlaceDueToCrate) && (lastMove.Y < 1))
            {
                lastMove.Y = 1;
            }

            #region fixBlockedFrom MUST BE ABOVE CHECK !this.IsJumping (player does not appear in ane.) autorun-1/83

            // On the ground, blocked sides clamp the target to the tile's center line. Going
            // forward, north caps X at tile X + 0.5, and west and east cap Z at -tile Z - 0.5 from
            // either side; going backward, south holds X at tile X - 0.5. A null UnblockLevel
            // makes the lifted comparison false, so that test passes. Example: a tile at X 12
            // blocked north turns target X 12.8 into 12.5.
            if (!IsJumping && !(lastMove.Y > tile.UnblockLevel) && !(lastMove.Y > tile.Y && tile.IsJumpingPlaceDueToCrate))
            {
                if (amount > 0)
                {
                    if (tile.IsBlockedFromNorth)
                    {
                        var maximumX = tile.X + 0.5f;
                        if (lastMove.X > maximumX)
                        {
                            lastMove.X = maximumX;
                        }

                    }

                    if (tile.IsBlockedFromWest)
                    {
                        var maximumZ = -tile.Z - 0.5f;
                        if (lastMove.Z < maximumZ)
                        {
                            lastMove.Z = maximumZ;
                        }
                    }

                    if (tile.IsBlockedFromEast)
                    {
                        var maximumZ = -tile.Z - 0.5f;
                        if (lastMove.Z > maximumZ)
                        {
                            lastMove.Z = maximumZ;
                        }
                    }
                }
                else if (amount < 0 && tile.IsBlockedFromSouth)
                {
                    var maximumX = tile.X - 0.5f;
                    if (lastMove.X < maximumX)
                    {
                        lastMove.X = maximumX;
                    }
                }
            }
            else if (this.IsStandingOnJumpingPlace && this.TileStandingOn.IsJumpingPlaceDueToCrate)
            {
                if (this.Position.Y < 1)
                {
                    this.Position.Y = 1;
                }

                if (amount > 0)
                {
                    if (tile.IsBlockedFromNorth && level.FindTile(tile.X + 1, tile.Z, this).CratesBoundToTile.Any(c => c.OrgPosition.Y == Math.Floor(this.Position.Y)))
                    {
                        var maximumX = tile.X + 0.5f;
                        if (lastMove.X > maximumX && this.JumpPosition == 0)
                        {
                            lastMove.X = maximumX;
                        }
                        else if (lastMove.X > maximumX && this.JumpPosition > 0)
                        {
                            lastMove.Y = (float)Math.Floor(lastMove.Y) + 1;
                        }
                    }

                    if (tile.IsBlockedFromWest && level.FindTile(tile.X, tile.Z + 1, this).CratesBoundToTile.Any(c => c.OrgPosition.Y == Math.Floor(this.Position.Y)))
                    {
                        var maximumZ = -tile.Z - 0.5f;
                        if (lastMove.Z < maximumZ)
                        {
                            lastMove.Z = maximumZ;
                        }
                    }

                    if (tile.IsBlockedFromEast && level.FindTile(tile.X, tile.Z - 1, this).CratesBoundToTile.Any(c => c.OrgPosition.Y == Math.Floor(this.Position.Y)))
                    {
                        var maximumZ = -tile.Z - 0.5f;
                        if (lastMove.Z > maximumZ)
                        {
                            lastMove.Z = maximumZ;
                        }
                    }
                }
                else if (amount < 0)
                {
                    if (tile.IsBlockedFromSouth && level.FindTile(tile.X - 1, tile.Z, this).CratesBoundToTile.Any(c => c.OrgPosition.Y == Math.Floor(this.Position.Y)))
                    {
                        var maximumX = tile.X - 0.5f;
                        if (lastMove.X < maximumX)
                        {
                            lastMove.X = maximumX;
                        }
                    }
                }
            }
            #endregion

            // Tiles the player cannot stand on end the move. A death place pushes the player by
            // the negated step along plain X, and diagonal facings retry half the step along plain
            // X; both are recursive calls.
            if (!tile.PlayerCanStand)
            {
                if (tile.IsDeathPlace)
                {
                    MoveForward(-amount, level, cam, true);
                }

                if (this.PlayerFacing == PlayerFacing.AheadRight || this.PlayerFacing == PlayerFacing.AheadLeft || this.PlayerFacing == PlayerFacing.BackLeft || this.PlayerFacing == PlayerFacing.BackRight)
                {
                    MoveForward(amount / 2f, level, cam, true);
                }

                return;
            }

            // Doodad-bound tiles are always entered. A player more than 0.3 below the platform's
            // height walks them as normal ground.
            if (tile.BoundToDoodad != null)
            {
                if (Position.Y + 0.3f < tile.FloatingGroundY)
                {
                    _treatAsNormalTile = true;
                }
                else
                {
                    _treatAsNormalTile = false;
                }

                Position = lastMove;
            }
            else
            {
                // Ordinary ground is always entered. Under a floating tile more than 0.3 above the
                // player, only an elevator can be walked under; otherwise the position is left
                // unchanged.
                if (!tile.IsFloatingGround)
                {
                    _treatAsNormalTile = false;
                    Position = lastMove;
                }
                else if (tile.IsFloatingGround && Position.Y + 0.3f < tile.FloatingGroundY)
                {
                    if (tile.IsElevator)
                    {
                        _treatAsNormalTile = true;
                        Position = lastMove;
                    }
                }
                else
                {
                    _treatAsNormalTile = false;
                    Position = lastMove;
                }
            }

            if (tile != null)
            {
                // TileStandingOn takes the new tile even in the case above where the position was
                // not changed.
                TileStandingOn = tile;

                // Stepping on a checkpoint tile may take a new snapshot, play a sound and show
                // text.
                if (TileStandingOn.CheckPoint != null)
                {
                    this.ProcessCheckPoint(TileStandingOn, level);
                }

                TileStandingOnGroundKind = GetGroundKind(TileStandingOn);

                // On platform tiles the height comes from the platform, not from the terrain ray.
                // A jump above the platform keeps its arc. A platform too high to reach without
                // crates stops the method here. Otherwise Y snaps to the platform when within 0.3
                // below it or anywhere above, and crates on the tile end any jump.
                if ((tile.IsFloatingGround && !_treatAsNormalTile) || (tile.BoundToDoodad != null && !_treatAsNormalTile))
                {

                    if (IsJumping)
                    {
                        if (this.JumpStartPositionY + this.JumpPosition > tile.FloatingGroundY.Value)
                        {
                            Position.Y = this.JumpStartPositionY + this.JumpPosition;
                            return;
                        }
                    }

                    if (Position.Y + 0.3f < tile.FloatingGroundY && !IsJumping && !tile.CratesBoundToTile.Any() && !tile.CratesBoundToTile.Any(c => c.Position.Y == this.Position.Y - 1))
                    {
                        GameConsole.Instance.WriteLine("Floating ground too high to enter, player pos=" + Position.Y + "(" + (Position.Y + 0.3f) + ")" + "+ floatingG=" + tile.FloatingGroundY);
                        return;
                    }

                    if (Position.Y > tile.FloatingGroundY.Value - 0.3f)
                    {
                        Position.Y = tile.FloatingGroundY.Value;
                    }

                    if (tile.CratesBoundToTile.Count > 0)
                    {
                        this.IsJumping = false;
                    }

                    return;
                }

                // Terrain height comes from a downward ray on the triangle of vertices 0, 1, 2,
                // then on 1, 3, 2. If neither is hit, Y stays unchanged.
                var rayPoint = LibraryOthers.GetRayTriangleIntersectionPointPlayer(rayOrigin, rayDirection, tile.VerticesArray[0].Position, tile.VerticesArray[1].Position, tile.VerticesArray[2].Position, this, tile);

                if (rayPoint != null)
                {
                    var pos = GetPosYJumpAndMove(rayPoint.Value.Y, Position.Y, IsJumping);

                    // A height change over 0.3 becomes a fall from the current height:
                    // JumpPosition is the drop, the start is the ground, and the high-point flag
                    // keeps the camera updating. Example: Y 3 over ground at 2 sets JumpPosition
                    // to 1. Higher ground sets the same state with a negative JumpPosition.
                    // Smaller changes snap Y directly.
                    if (Math.Abs(Position.Y - pos) > 0.3)
                    {
                        this.IsJumping = true;
                        this._jumpUp = false;
                        this.JumpPosition = Position.Y - pos;
                        this.JumpStartPositionY = pos;
                        this._jumpFromHighPoint = true;
                    }
                    else
                    {
                        this.Position.Y = pos;
                    }

                    // Velocity and Forward are base-class state; a zero difference falls back to
                    // Vector3.Forward.
                    Velocity = Position - lastMove;

                    if (Velocity == Vector3.Zero)
                    {
                        Forward = Vector3.Forward;
                        return;
                    }

                    Forward = Vector3.Normalize(Velocity);
                    return;
                }

                rayPoint = LibraryOthers.GetRayTriangleIntersectionPointPlayer(rayOrigin, rayDirection, tile.VerticesArray[1].Position, tile.VerticesArray[3].Position, tile.VerticesArray[2].Position, this, tile);
                if (rayPoint != null)
                {
                    var pos = GetPosYJumpAndMove(rayPoint.Value.Y, Position.Y, IsJumping);
                    if (Math.Abs(Position.Y - pos) > 0.3)
                    {
                        this.IsJumping = true;
                        this._jumpUp = false;
                        this.JumpPosition = Position.Y - pos;
                        this.JumpStartPositionY = pos;
                        this._jumpFromHighPoint = true;
                    }
                    else
                    {
                        this.Position.Y = pos;
                    }
                    Velocity = Position - lastMove;

                    if (Velocity == Vector3.Zero)
                    {
                        Forward = Vector3.Forward;
                        return;
                    }

                    Forward = Vector3.Normalize(Velocity);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns a speed factor from the tile's slope. deltaXZ is the average vertex height on
        /// the tile's near Z edge minus that on its far Z edge. z1x is the average on the X + 1
        /// edge minus the average on the X edge. The steepest band gives 0.4, then 0.6, then 0.8;
        /// anything flatter gives 1.
        /// </summary>
        private float AdjustSpeedForGroundHeight(LevelTile tile, Vector3 addVector, float amount)
        {
            // Vertex coordinates are compared exactly, and LINQ Average throws on an empty
            // sequence, so each of the four edges needs at least one vertex placed exactly on it.
            var x0z = tile.VerticesArray.Where(v => v.Position.Z == -tile.Z).Average(v => v.Position.Y);
            var x1z = tile.VerticesArray.Where(v => v.Position.Z == -(tile.Z + 1)).Average(v => v.Position.Y);

            var deltaXZ = x0z - x1z;

            var z0x = tile.VerticesArray.Where(v => v.Position.X == tile.X).Average(v => v.Position.Y);
            var z1x = tile.VerticesArray.Where(v => v.Position.X == tile.X + 1).Average(v => v.Position.Y) - z0x;

            // Pure X movement requires the rotated step's Z to be exactly zero. Then deltaXZ is
            // compared with 2 and z1x with 0.8 and 0.5. Example moving +X with deltaXZ 0.1 and z1x
            // 0.9: the factor is 0.6.
            if (addVector.X != 0 && addVector.Z == 0)
            {
                if (addVector.X > 0)
                {
                    if (deltaXZ > 0)
                    {
                        if (deltaXZ > 2)
                        {
                            return 0.4f;
                        }
                        else if (z1x > 0.8f)
                        {
                            return 0.6f;
                        }
                        else if (z1x > 0.5f)
                        {
                            return 0.8f;
                        }
                    }
                    else
                    {
                        if (deltaXZ < -2)
                        {
                            return 0.4f;
                        }
                        else if (z1x < -0.8)
                        {
                            return 0.6f;
                        }
                        else if (z1x < -0.5)
                        {
                            return 0.8f;
                        }
                    }
                }
                else // addVector.X < 0
                {
                    if (deltaXZ < 0)
                    {
                        if (deltaXZ < -2)
                        {
                            return 0.4f;
                        }
                        else if (z1x < -0.8)
                        {
                            return 0.6f;
                        }
                        else if (z1x < -0.5)
                        {
                            return 0.8f;
                        }
                    }
                    else
                    {
                        if (deltaXZ > 2)
                        {
                            return 0.4f;
                        }
                        else if (z1x > 0.8f)
                        {
                            return 0.6f;
                        }
                        else if (z1x > 0.5f)
                        {
                            return 0.8f;
                        }
                    }
                }
            }
            else if (addVector.X < 0.1f && addVector.Z != 0)
            {
                if (addVector.Z > 0)
                {
                    if (deltaXZ > 0)
                    {
                        if (deltaXZ > 2)
                        {
                            return 0.4f;
                        }
                        else if (deltaXZ > 0.8f)
                        {
                            return 0.6f;
                        }
                        else if (deltaXZ > 0.5f)
                        {
                            return 0.8f;
                        }
                    }
                    else if (deltaXZ < 0)
                    {
                        if (deltaXZ < -2)
                        {
                            return 0.4f;
                        }
                        else if (deltaXZ < -0.8)
                        {
                            return 0.6f;
                        }
                        else if (deltaXZ < -0.5)
                        {
                            return 0.8f;
                        }
                    }
                }
                else // addVector.Z < 0
                {
                    if (deltaXZ < 0)
                    {
                        if (deltaXZ < -2)
                        {
                            return 0.4f;
                        }
                        else if (deltaXZ < -0.8)
                        {
                            return 0.6f;
                        }
                        else if (deltaXZ < -0.5)
                        {
                            return 0.8f;
                        }
                    }
                    else
                    {
                        if (deltaXZ > 2)
                        {
                            return 0.4f;
                        }
                        else if (deltaXZ > 0.8f)
                        {
                            return 0.6f;
                        }
                        else if (deltaXZ > 0.5f)
                        {
                            return 0.8f;
                        }
                    }
                }
            }
            else
            {
                // Diagonals add both slopes and compare the sum with 3, 1.5 and 0.8, or with -3,
                // -2 and -1.5. Only steps with positive X are handled; other diagonals keep factor
                // 1. Example: positive amount, a +X +Z step and both slopes positive summing to 2:
                // the factor is 0.6.
                var deltaRes = z1x + deltaXZ;

                if (amount > 0)
                {
                    if (addVector.X > 0 && addVector.Z > 0)
                    {
                        if (z1x > 0 && deltaXZ > 0)
                        {
                            if (deltaRes > 3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes > 1.5f)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes > 0.8f)
                            {
                                return 0.8f;
                            }
                        }
                        else if (z1x < 0 && deltaXZ < 0)
                        {
                            if (deltaRes < -3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes < -2)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes < -1.5f)
                            {
                                return 0.8f;
                            }
                        }
                    }
                    else if (addVector.X > 0 && addVector.Z < 0)
                    {
                        if (z1x < 0 && deltaXZ < 0)
                        {
                            if (deltaRes < -3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes < -2)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes < -1.5f)
                            {
                                return 0.8f;
                            }
                        }
                        else if (z1x > 0 && deltaXZ > 0)
                        {
                            if (deltaRes > 3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes > 1.5f)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes > 0.8f)
                            {
                                return 0.8f;
                            }
                        }
                    }
                }
                else
                {
                    if (addVector.X > 0 && addVector.Z > 0)
                    {
                        if (z1x < 0 && deltaXZ < 0)
                        {
                            if (deltaRes < -3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes < -2)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes < -1.5f)
                            {
                                return 0.8f;
                            }
                        }
                        else if (z1x > 0 && deltaXZ > 0)
                        {
                            if (deltaRes > 3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes > 1.5f)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes > 0.8f)
                            {
                                return 0.8f;
                            }
                        }
                    }
                    else if (addVector.X > 0 && addVector.Z < 0)
                    {
                        if (z1x > 0 && deltaXZ > 0)
                        {
                            if (deltaRes > 3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes > 1.5f)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes > 0.8f)
                            {
                                return 0.8f;
                            }
                        }
                        else if (z1x < 0 && deltaXZ < 0)
                        {
                            if (deltaRes < -3)
                            {
                                return 0.4f;
                            }
                            else if (deltaRes < -2)
                            {
                                return 0.6f;
                            }
                            else if (deltaRes < -1.5f)
                            {
                                return 0.8f;
                            }
                        }
                    }
                }
            }

            return 1;
        }
        /// <summary>
        /// Ground material for footsteps. Water wins first. Then some levels use hand-set X ranges,
        /// sometimes with Z. Then the texture set name is matched by substring against the
        /// concrete, dirt, sand, snow and wood lists in that order, and the first match decides;
        /// otherwise the result is grass.
        /// </summary>
        private WalkingOn GetGroundKind(LevelTile tile)
        {
            WalkingOn g = WalkingOn.Grass;

            if (IsInWater)
            {
                return WalkingOn.Water;
            }

            string name = tile.TextureSet.Name;

            #region Manual Tweaks
            if (this._level.Metadata.LevelId == (int)LevelEnum.ThePursuit)
            {
                if ((this.Position.X >= 88 && this.Position.X <= 101) || (this.Position.X >= 122 && this.Position.X <= 140))
                {
                    return WalkingOn.Wood;
                }
                else if (this.Position.X >= 156 && this.Position.X <= 174)
                {
                    return WalkingOn.Concrete;
                }
            }
            else if (this._level.Metadata.LevelId == (int)LevelEnum.town2)
            {
                if ((this.Position.X >= 159 && this.Position.X <= 170) || (this.Position.X >= 185 && this.Position.X <= 188))
                {
                    return WalkingOn.Wood;
                }
            }
            else if (this._level.Metadata.LevelId == (int)LevelEnum.oldForest)
            {
                if ((this.Position.X >= 137 && this.Position.X <= 150) || (this.Position.X >= 186 && this.Position.X <= 198) || (this.Position.X >= 249 && this.Position.X <= 264))
                {
                    return WalkingOn.Concrete;
                }
                else if (this.Position.X >= 235 && this.Position.X <= 245)
                {
                    return WalkingOn.Wood;
                }
                else if (name.Contains("pavement"))
                {
                    return WalkingOn.Grass;
                }
            }
            else if (this._level.Metadata.LevelId == (int)LevelEnum.MagesDimension)
            {
                if ((this.Position.X >= 29 && this.Position.X <= 39) || (this.Position.X >= 49 && this.Position.X <= 61) || (this.Position.X >= 124 && this.Position.X <= 135 && this.Position.Z <= -19))
                {
                    return WalkingOn.Wood;
                }
                else if ((this.Position.X >= 40 && this.Position.X <= 49) || (this.Position.X >= 126 && this.Position.X <= 133 && this.Position.Z >= -8)
                  || (this.Position.X >= 233 && this.Position.X <= 249) || (this.Position.X >= 279 && this.Position.X <= 289))
                {
                    return WalkingOn.Concrete;
                }
            }
            else if (this._level.Metadata.LevelId == (int)LevelEnum.MesosoicPark)
            {
                if ((this.Position.X >= 33 && this.Position.X <= 36) || (this.Position.X >= 88 && this.Position.X <= 96 && this.Position.Z <= -14 && this.Position.Z >= -17)
                  || (this.Position.X >= 100 && this.Position.X <= 101 && this.Position.Z <= -13 && this.Position.Z >= -15)
                  || (this.Position.X >= 105 && this.Position.X <= 106 && this.Position.Z <= -9 && this.Position.Z >= -10) || (this.Position.X >= 118 && this.Position.X <= 119))
                {
                    return WalkingOn.Wood;
                }
            }

            #endregion

            // Elsewhere a name containing pavement is concrete, because the concrete list is
            // tested first.
            string[] concrete = new string[] { "dungWall", "f-ice-", "floorTexture1", "f-roc", "ice_base", "stone_", "tile2_", "tile3_", "pavement", "blueTile" };
            string[] dirt = new string[] { "f-citee-256-a", "f-marecage-prof", "y-fondmarin2plages", "y-marecages-", "f-boisbandeliens" };
            string[] sand = new string[] { "f-desert", "y-plages", "y-sable", "tile1_" };
            string[] snow = new string[] { "f-snow" };
            string[] wood = new string[] { "wood", "f-boisbande-256-a" };

            foreach (string condition in concrete)
            {
                if (name.Contains(condition))
                {
                    return WalkingOn.Concrete;
                }
            }

            foreach (string condition in dirt)
            {
                if (name.Contains(condition))
                {
                    return WalkingOn.Dirt;
                }
            }

            foreach (string condition in sand)
            {
                if (name.Contains(condition))
                {
                    return WalkingOn.Sand;
                }
            }

            foreach (string condition in snow)
            {
                if (name.Contains(condition))
                {
                    return WalkingOn.Snow;
                }
            }

            foreach (string condition in wood)
            {
                if (name.Contains(condition))
                {
                    return WalkingOn.Wood;
                }
            }

            return g;
        }

        /// <summary>
        /// Starts the footstep sound for the current ground kind unless it is already playing, so
        /// calling this every frame does not restart it. In water a splash is added, and the Water
        /// kind itself has no footstep. forceConcrete plays only the concrete step.
        /// </summary>
        private void PlayMovementSound(bool forceConcrete = false)
        {
            if (forceConcrete)
            {
                if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsConcrete))
                {
                    AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsConcrete, this);
                }
            }
            else
            {
                if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsWaterSplash) &&
                  this.IsInWater)
                {
                    AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsWaterSplash, this);
                }

                switch (this.TileStandingOnGroundKind)
                {
                    case WalkingOn.Concrete:
                        if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsConcrete))
                        {
                            AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsConcrete, this);
                        }
                        break;
                    case WalkingOn.Dirt:
                        if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsDirt))
                        {
                            AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsDirt, this);
                        }
                        break;
                    case WalkingOn.Grass:
                        if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsGrass))
                        {
                            AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsGrass, this);
                        }
                        break;
                    case WalkingOn.Sand:
                        if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsSand))
                        {
                            AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsSand, this);
                        }
                        break;
                    case WalkingOn.Snow:
                        if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsSnow))
                        {
                            AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsSnow, this);
                        }
                        break;
                    case WalkingOn.Wood:
                        if (!AudioManager.IsPlayed(SoundActionItem.BPlayerFootStepsWood))
                        {
                            AudioManager.Play3DSound(SoundActionItem.BPlayerFootStepsWood, this);
                        }
                        break;
                    case WalkingOn.Water:
                        break;
                }
            }
        }
    }
}
