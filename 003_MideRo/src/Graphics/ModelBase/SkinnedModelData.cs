/*
 * Holds per-instance state for an animated Milkshape model: position, scale, world and rotation
 * values, facing, and the current animation. A fixed table maps each AnimationKinds value to a
 * start and end frame. SetAnimation copies those bounds into the model and restarts it, and
 * UpdateAnimation advances the model's clock each frame when the cut-scene flags allow. The object
 * also serves as an audio emitter through Position, Forward, Up and Velocity. Model must be
 * assigned before SetAnimation or UpdateAnimation is called.
 */
namespace MideRo.Graphics.ModelBase
{
    using global::MideRo.Audio;
    using global::MideRo.Logics.CutScene;
    using global::MideRo.Others.Milkshape;
    using global::MideRo.Player;
    using global::MideRo.World;
    using Microsoft.Xna.Framework;
    using System;
    using System.Collections.Generic;

    public class SkinnedModelData : IAudioEmitter
    {
        #region Fields
        public Vector3 Position;
        public float Scale;
        /// <summary>
        /// The ±90° yaw values in radians, chosen by SetFacing.
        /// </summary>
        protected readonly float _customRotationPlus90;
        protected readonly float _customRotationMinus90;
        /// <summary>
        /// Keyed by the AnimationKinds integer, with each pair giving the first and last frame.
        /// Some ranges overlap; for example, RunningNoWeaponBoostAnimation 75–110 spans both
        /// PistolRunning and RunningNoWeapon. A kind missing from the table makes the bound lookups
        /// throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, Tuple<int, int>> _animationRanges;
        /// <summary>
        /// Call counter for slow phones, cycling from 0 to 4.
        /// </summary>
        private int flag;
        #endregion

        #region Constructor
        public SkinnedModelData()
        {
            _customRotationPlus90 = MathHelper.ToRadians(90f);
            _customRotationMinus90 = MathHelper.ToRadians(-90f);
            _animationRanges = new Dictionary<int, Tuple<int, int>>
            {
                { (int)AnimationKinds.NoAnimation, new Tuple<int, int>(0,0) },
                { (int)AnimationKinds.IdleAnimation, new Tuple<int, int>(2,14) },
                { (int)AnimationKinds.PistolIdle, new Tuple<int, int>(16,26) },
                { (int)AnimationKinds.PistolReload, new Tuple<int, int>(28,40) },
                { (int)AnimationKinds.Death, new Tuple<int, int>(40,54) },
                { (int)AnimationKinds.PistolShoot, new Tuple<int, int>(55,74) },
                { (int)AnimationKinds.PistolRunning, new Tuple<int, int>(75,89) },
                { (int)AnimationKinds.RunningNoWeapon, new Tuple<int, int>(90,110) },
                { (int)AnimationKinds.RunningNoWeaponBoostAnimation, new Tuple<int, int>(75,110) },
                { (int)AnimationKinds.MachineGunRunning, new Tuple<int, int>(111,126) },
                { (int)AnimationKinds.MachineGunIdle, new Tuple<int, int>(126,142) },
                { (int)AnimationKinds.MachineGunReload, new Tuple<int, int>(143,160) },
                { (int)AnimationKinds.MachineGunShoot, new Tuple<int, int>(161,181) },
                { (int)AnimationKinds.ShotgunRunning, new Tuple<int, int>(182,192) },
                { (int)AnimationKinds.ShotgunIdle, new Tuple<int, int>(193,210) },
                { (int)AnimationKinds.ShotgunReload, new Tuple<int, int>(212,227) },
                { (int)AnimationKinds.ShotgunShoot, new Tuple<int, int>(229,251) },
                { (int)AnimationKinds.FlareRunning, new Tuple<int, int>(254,273) },
                { (int)AnimationKinds.FlareLightSelect, new Tuple<int, int>(274,290) },
                { (int)AnimationKinds.FlareShoot, new Tuple<int, int>(291,362) },
                { (int)AnimationKinds.AISpotPlayer, new Tuple<int, int>(363,400) }
            };
        }
        #endregion

        #region Properties
        public MilkshapeModel Model { get; set; }
        public AnimationKinds CurrentAnimation { get; set; }
        public Matrix WorldMatrix { get; set; }
        public float CustomRotation { get; set; }
        public Quaternion RotationQuaternion { get; set; }
        public PlayerFacing PlayerFacing { get; set; }


        /// <summary>
        /// Explicit interface implementation that returns the public Position field.
        /// </summary>
        Vector3 IAudioEmitter.Position
        {
            get { return Position; }
        }

        public Vector3 Forward { get; set; }
        public Vector3 Up => Vector3.Up;
        public Vector3 Velocity { get; set; }
        #endregion

        #region Logic
        /// <summary>
        /// Only the quaternion's Y component is replaced; X, Z and W keep their earlier values.
        /// Back, BackLeft and BackRight set CustomRotation to +90°, and the other facings set -90°.
        /// </summary>
        public void SetFacing(PlayerFacing facing)
        {
            PlayerFacing = facing;
            switch (facing)
            {
                case PlayerFacing.Ahead:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, 0, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationMinus90;
                    break;

                case PlayerFacing.AheadRight:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, -0.3f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationMinus90;
                    break;

                case PlayerFacing.Right:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, -0.7f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationMinus90;
                    break;

                case PlayerFacing.BackRight:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, 0.3f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationPlus90;
                    break;

                case PlayerFacing.Back:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, 0f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationPlus90;
                    break;

                case PlayerFacing.BackLeft:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, -0.3f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationPlus90;
                    break;

                case PlayerFacing.Left:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, 0.7f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationMinus90;
                    break;

                case PlayerFacing.AheadLeft:
                    RotationQuaternion = new Quaternion(RotationQuaternion.X, 0.3f, RotationQuaternion.Z, RotationQuaternion.W);
                    CustomRotation = _customRotationMinus90;
                    break;
            }
        }

        public void SetAnimation(AnimationKinds anim)
        {
            // Requesting the animation that is already playing does nothing, so calling this every
            // frame does not restart the clip.
            if (CurrentAnimation != anim)
            {
                CurrentAnimation = anim;
                Model.animBoundMin = GetLowerAnimationBound(anim);
                Model.animBoundMax = GetUpperAnimationBound(anim);
                Model.currentTime = 0;
            }
        }

        protected float GetLowerAnimationBound(AnimationKinds animationKinds)
        {
            return _animationRanges[(int)animationKinds].Item1;
        }

        protected float GetUpperAnimationBound(AnimationKinds animationKinds)
        {
            return _animationRanges[(int)animationKinds].Item2;
        }

        public void UpdateAnimation(GameTime gameTime, LevelKind levelKind, bool isRunningBoostActive, bool isPlayer)
        {
            // The player animates unless a cut-scene forces a stop. Other models animate only
            // while the father dwarf is both visible and active.
            if ((!CutSceneController.Instance.ForceStopPlayerAnimation && isPlayer) || (!isPlayer && CutSceneController.Instance.IsFatherDwarfVisible && CutSceneController.Instance.IsFatherDwarfActive))
            {
                if (Settings.IsSlowMulticorePhone)
                {
                    // The call where flag is 0 skips advancing, so four of every five calls
                    // advance, each by a larger step. At 16 ms per call this gives 4 × 16/80 =
                    // 0.8, the same as 5 × 16/100 on other devices.
                    if (this.flag != 0)
                    {
                        Model.AdvanceAnimation((float)gameTime.ElapsedGameTime.TotalMilliseconds / 80f, this.Position, CurrentAnimation, levelKind, isRunningBoostActive);
                    }

                    this.flag++;
                    if (this.flag == 5)
                    {
                        this.flag = 0;
                    }
                }
                else
                {
                    // Elapsed milliseconds divided by 100 gives the model's time step, so 16 ms
                    // gives 0.16.
                    Model.AdvanceAnimation((float)gameTime.ElapsedGameTime.TotalMilliseconds / 100f, this.Position, CurrentAnimation, levelKind, isRunningBoostActive);
                }
            }
        }
        #endregion
    }
}
