/*
 * Runs one boss fire attack on one level tile as a repeating timed cycle. Init binds the tile to a
 * fire doodad in the level and schedules the first cycle. The caller then calls Process on each
 * update, which moves Stage through three steps. In WaitingForCasting, Stage waits for the casting
 * time. In FlameCasting, the doodad grows and floats from just above the boss toward its target.
 * In Flaming, it sits on the target until the end time, then returns to its original position and
 * a new cycle is scheduled. BoundingSphere is a sphere of radius 0.5 around the target position.
 */
using System;
using MideRo.Graphics;
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Logics.Boss
{
    public class BossFlamingTile
    {
        private Random _random;
        private DateTime StartFlamingTime;
        private DateTime? StartBlinkingTime;
        private DateTime EndFlamingTime;
        private const float FlameFloatingSpeed = 2;
        private const float FlameStartingScale = 0.1f;
        private const float FlameHitRadius = 0.5f;
        private Level _level;
        private int _fireModelId;
        private Vector3 _firePosition;
        private Vector3 _bossPosition;
        /// <summary>
        /// Direction of travel on each axis from the cast origin to the target: true to increase,
        /// false to decrease, null when that axis needs no movement.
        /// </summary>
        private bool? _addPositionX;
        private bool? _addPositionY;
        private bool? _addPositionZ;
        private float _finalScale;
        public int AssociatedLevelTile { get; private set; }
        public BossFlamingTileStage Stage { get; set; }
        public BoundingSphere BoundingSphere { get; private set; }

        internal void Init(int tileId, Random random, Level level, int fireModelId, Vector3 firePosition, Vector3 bossPosition)
        {
            AssociatedLevelTile = tileId;
            _random = random;
            _level = level;
            _fireModelId = fireModelId;
            _firePosition = firePosition;
            _bossPosition = bossPosition;
            // The doodad's scale at Init is the size the flame grows back to while casting.
            _finalScale = _level.Doodads[_fireModelId].Scale;
            BoundingSphere = new BoundingSphere(_firePosition, FlameHitRadius);
            InitState();
        }

        private void InitState()
        {
            Stage = BossFlamingTileStage.WaitingForCasting;
            // Times are wall-clock. With a random value of 0.5, flaming starts in 7.5s, casting
            // (StartBlinkingTime) in 3.5s, and the flame ends at 9s.
            StartFlamingTime = DateTime.Now.AddSeconds(5 + (_random.NextDouble() * 5));
            StartBlinkingTime = StartFlamingTime.AddSeconds(-4);
            EndFlamingTime = StartFlamingTime.AddMilliseconds(1500);
        }

        internal void Process(float timeDifference)
        {
            GameConsole.Instance.WriteLine($"#{AssociatedLevelTile} {Stage.ToString()}");
            switch (Stage)
            {
                case BossFlamingTileStage.WaitingForCasting:
                    // Casting begins once StartBlinkingTime has passed, which leaves 4 seconds of
                    // travel before StartFlamingTime.
                    if (StartBlinkingTime != null && DateTime.Compare(DateTime.Now, StartBlinkingTime.Value) > 0)
                        {
                            Stage = BossFlamingTileStage.FlameCasting;
                            StartBlinkingTime = null;
                            // The flame starts one unit above the boss. For example, a boss at
                            // (0,0,0) and a target at (3,1,-2) give X true, Y null and Z false.
                            var fireOriginVector = new Vector3(_bossPosition.X, _bossPosition.Y + 1, _bossPosition.Z);
                            _addPositionX = (_firePosition.X > fireOriginVector.X);
                            if (_firePosition.X == fireOriginVector.X)
                                _addPositionX = null;
                            _addPositionY = (_firePosition.Y > fireOriginVector.Y);
                            if (_firePosition.Y == fireOriginVector.Y)
                                _addPositionY = null;
                            _addPositionZ = (_firePosition.Z > fireOriginVector.Z);
                            if (_firePosition.Z == fireOriginVector.Z)
                                _addPositionZ = null;
                            _level.Doodads[_fireModelId].Position = fireOriginVector;
                            _level.Doodads[_fireModelId].Scale = FlameStartingScale;
                            _level.Doodads[_fireModelId].UpdateScaleWorldMatrix();
                            _level.Boss.SetBossModelState(BossModelStates.Casting);
                        }
                    break;
                case BossFlamingTileStage.FlameCasting:
                    var currentFire = _level.Doodads[_fireModelId];
                    // Scale grows by timeDifference on each call and is clamped so it never stays
                    // above _finalScale.
                    if (currentFire.Scale < _finalScale)
                    {
                        currentFire.Scale += timeDifference; //interpolate scale
                    }
                    if (currentFire.Scale > _finalScale)
                    {
                        currentFire.Scale = _finalScale; //set final scale, above the max
                    }
                    // Each axis moves FlameFloatingSpeed * timeDifference toward the target and
                    // stops once it reaches or passes it, so the last step can overshoot slightly.
                    if (_addPositionX != null)
                    {
                        if (_addPositionX.Value && currentFire.Position.X < _firePosition.X)
                            currentFire.Position.X += (timeDifference * FlameFloatingSpeed);
                        if (!_addPositionX.Value && currentFire.Position.X > _firePosition.X)
                            currentFire.Position.X -= (timeDifference * FlameFloatingSpeed);
                    }
                    if (_addPositionY != null)
                    {
                        if (_addPositionY.Value && currentFire.Position.Y < _firePosition.Y)
                            currentFire.Position.Y += (timeDifference * FlameFloatingSpeed);
                        if (!_addPositionY.Value && currentFire.Position.Y > _firePosition.Y)
                            currentFire.Position.Y -= (timeDifference * FlameFloatingSpeed);
                    }
                    if (_addPositionZ != null)
                    {
                        if (_addPositionZ.Value && currentFire.Position.Z < _firePosition.Z)
                            currentFire.Position.Z += (timeDifference * FlameFloatingSpeed);
                        if (!_addPositionZ.Value && currentFire.Position.Z > _firePosition.Z)
                            currentFire.Position.Z -= (timeDifference * FlameFloatingSpeed);
                    }
                    currentFire.UpdateScaleWorldMatrix();
                    // The stage changes on time alone, whether or not the flame has reached its
                    // target.
                    if (DateTime.Compare(DateTime.Now, StartFlamingTime) > 0)
                    {
                        Stage = BossFlamingTileStage.Flaming;
                    }
                    break;
                case BossFlamingTileStage.Flaming:
                    // Puts the flame exactly on the target position.
                    if (_level.Doodads[_fireModelId].Position != _firePosition)
                        _level.Doodads[_fireModelId].Position = _firePosition;
                    if (DateTime.Compare(DateTime.Now, EndFlamingTime) > 0)
                    {
                        // After 1.5s of flaming, the doodad returns to OrgPosition and InitState
                        // schedules the next cycle with new random times.
                        _level.Doodads[_fireModelId].Position = _level.Doodads[_fireModelId].OrgPosition;
                        _level.Doodads[_fireModelId].UpdateScaleWorldMatrix();
                        InitState();
                    }
                    break;
            }
        }
    }
}
