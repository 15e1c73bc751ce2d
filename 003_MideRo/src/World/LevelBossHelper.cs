/*
 * Finds the boss-fight doodads of the two boss levels by model name and editor id, stores their
 * indices into level.Doodads, and later moves, swaps, hides or rotates them through those indices.
 * The constructor must run against a loaded level, because every later method indexes the doodad
 * list with the ids it recorded. Level id 10 fills the fire, firefloor and hand-fire indices, and
 * level id 11 fills the fist, fireball, laser circle and summoner indices. Two doodads draw the
 * boss, a standard pose and a hands pose, and CurrentModelState picks the one in use. Position,
 * rotation, transparency and index calls all act on that active doodad, and SetBossModelState
 * swaps the two doodads' positions when the pose changes.
 */
using MideRo.Logics.Boss;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MideRo.World
{
    public class LevelBossHelper
    {
        /// <summary>
        /// Level whose Doodads list every stored index points into; the methods after the
        /// constructor reach the doodads through it.
        /// </summary>
        private Level _level;
        /// <summary>
        /// Offset of the first hand fire (EditorId 179) from the hands doodad, taken from their
        /// original positions during the level 10 setup; it places that fire next to the boss when
        /// the boss switches to the hands pose.
        /// </summary>
        private Vector3 _firstHandDistance;
        /// <summary>
        /// Same offset for the second hand fire (EditorId 180).
        /// </summary>
        private Vector3 _secondHandDistance;

        /// <summary>
        /// Indices into level.Doodads of the fire doodads used as fireballs. On level 10 these are
        /// only the ones with EditorId below 147; on level 11 they are every fire doodad.
        /// </summary>
        public List<int> FireballModels;
        /// <summary>
        /// Level 10 fire doodads with EditorId 147 to 162, shown and hidden as a group in the
        /// FireFloorUpwards state.
        /// </summary>
        public List<int> FirefloorUpwardModels;
        /// <summary>
        /// Level 10 fire doodads with EditorId 163 to 178, shown and hidden as a group in the
        /// FireFloorDownwards state.
        /// </summary>
        public List<int> FirefloorDownwardModels;
        /// <summary>
        /// Level 11 laserCircle doodads, set movable and active at construction.
        /// </summary>
        public List<int> LaserCircleModels;

        /// <summary>
        /// Indices of the two level 10 hand-fire doodads. They are placed beside the boss while the
        /// hands pose is active and go back to their original positions otherwise.
        /// </summary>
        int _fireWizardFirstHandModel;
        int _fireWizardSecondHandModel;

        /// <summary>
        /// Level 11 summoner indices, one pair per summoner: the warlockFinal doodad (normal) and
        /// the warlock1 doodad (hands), matched by fixed EditorIds. GetSummonerModelIndex picks
        /// between the two.
        /// </summary>
        int _firstSummonerNormalModel;
        int _firstSummonerHandsModel;
        int _secondSummonerNormalModel;
        int _secondSummonerHandsModel;
        int _thirdSummonerNormalModel;
        int _thirdSummonerHandsModel;

        public int CurrentState = 0;
        /// <summary>
        /// Which of the two boss doodads is in use. Change it only through SetBossModelState, which
        /// also swaps the doodads' positions; assigning it directly leaves the two poses where they
        /// were.
        /// </summary>
        public BossModelStates CurrentModelState = BossModelStates.Standard;


        /// <summary>
        /// These stay -1 until the constructor finds a doodad with the matching model name. When
        /// several doodads match, the last one in list order wins.
        /// </summary>
        public int BossModelStandardId= -1;
        public int BossModelHandsId = -1;
        public int BossModelStoneId = -1;  //not implemented for level 1, used for level 2

        
        /// <summary>
        /// Up to four fist doodads on level 11, in list order.
        /// </summary>
        public List<int> FistModels;       //level 2
        /// <summary>
        /// Last fist doodad found on level 10; it stays -1 on level 11, whose fists go into
        /// FistModels instead.
        /// </summary>
        public int FistModelId = -1;

        public LevelBossHelper(Level level)
        {
            _level = level;
            // Level id 10 is boss1 in LevelManager. The checks for Wizard1, Wizard and fist are
            // independent ifs. The fire checks form one chain that sorts each fire doodad by
            // EditorId range: below 147 is a fireball, 147 to 162 the upward floor, 163 to 178 the
            // downward floor, and 179 and 180 the two hand fires. A fire doodad above 180 is not
            // recorded.
            if (level.Metadata.LevelId == 10)
            {
                FireballModels = new List<int>();
                FirefloorUpwardModels = new List<int>();
                FirefloorDownwardModels = new List<int>();
                for (int i = 0; i < level.Doodads.Count; i++)
                {
                    if (level.Doodads[i].ModelName == "Wizard1")
                    {
                        BossModelStandardId = i;
                    }
                    if (level.Doodads[i].ModelName == "Wizard")
                    {
                        BossModelHandsId = i;
                    }
                    if(level.Doodads[i].ModelName == "fist")
                    {
                        FistModelId = i;
                    }
                    if (level.Doodads[i].ModelName == "fire" && level.Doodads[i].EditorId < 147)
                    {
                        FireballModels.Add(i);
                        level.Doodads[i].IsMovable = true;
                    }
                    else if (level.Doodads[i].ModelName == "fire" && level.Doodads[i].EditorId >= 147 && level.Doodads[i].EditorId < 163)
                    {
                        FirefloorUpwardModels.Add(i);
                        level.Doodads[i].IsMovable = true;
                    }
                    else if (level.Doodads[i].ModelName == "fire" && level.Doodads[i].EditorId >= 163 && level.Doodads[i].EditorId < 179)
                    {
                        FirefloorDownwardModels.Add(i);
                        level.Doodads[i].IsMovable = true;
                    }
                    else if (level.Doodads[i].ModelName == "fire" && level.Doodads[i].EditorId == 179)
                    {
                        _fireWizardFirstHandModel = i;
                    }
                    else if (level.Doodads[i].ModelName == "fire" && level.Doodads[i].EditorId == 180)
                    {
                        _fireWizardSecondHandModel = i;
                    }
                    
                }

                // Both boss poses and both hand fires get the movable flag, like the fire groups
                // in the loop; the methods below set their Position directly.
                level.Doodads[BossModelHandsId].IsMovable = true;
                level.Doodads[BossModelStandardId].IsMovable = true;
                level.Doodads[_fireWizardFirstHandModel].IsMovable = true;
                level.Doodads[_fireWizardSecondHandModel].IsMovable = true;



                // MoveDistance is reset to zero for these four doodads. Their positions are then
                // set only through SetBossPosition and SetBossModelState.
                level.Doodads[BossModelHandsId].MoveDistance = Vector3.Zero;
                level.Doodads[BossModelStandardId].MoveDistance = Vector3.Zero;
                level.Doodads[_fireWizardFirstHandModel].MoveDistance = Vector3.Zero;
                level.Doodads[_fireWizardSecondHandModel].MoveDistance = Vector3.Zero;

                 // Offset = hand-fire original position minus hands-doodad original position, per
                 // axis. For example, a hand fire at (12, 5, 0) and a hands doodad at (10, 0, 0)
                 // give (2, 5, 0). SetBossModelState adds this offset to the boss position on
                 // entering the hands pose, so the fires keep this spacing wherever the boss
                 // stands.
                 _firstHandDistance = new Vector3(level.Doodads[_fireWizardFirstHandModel].OrgPosition.X - level.Doodads[BossModelHandsId].OrgPosition.X,
                                                        level.Doodads[_fireWizardFirstHandModel].OrgPosition.Y - level.Doodads[BossModelHandsId].OrgPosition.Y,
                                                        level.Doodads[_fireWizardFirstHandModel].OrgPosition.Z - level.Doodads[BossModelHandsId].OrgPosition.Z);
                 _secondHandDistance = new Vector3(level.Doodads[_fireWizardSecondHandModel].OrgPosition.X - level.Doodads[BossModelHandsId].OrgPosition.X,
                                                        level.Doodads[_fireWizardSecondHandModel].OrgPosition.Y - level.Doodads[BossModelHandsId].OrgPosition.Y,
                                                        level.Doodads[_fireWizardSecondHandModel].OrgPosition.Z - level.Doodads[BossModelHandsId].OrgPosition.Z);




            }
            else if (level.Metadata.LevelId == 11)
            {
                // Level id 11 is boss2. A single else-if chain checks each doodad here, so a
                // doodad lands in one group at most. Fire and laserCircle doodads are also made
                // active at once.
                FistModels = new List<int>();
                FireballModels = new List<int>();
                LaserCircleModels = new List<int>();


                for (int i = 0; i < level.Doodads.Count; i++)
                {
                    // The count check caps FistModels at four. Later fist doodads match no other
                    // branch and are not recorded.
                    if (level.Doodads[i].ModelName == "fist" && FistModels.Count < 4)
                    {
                        FistModels.Add(i);
                        level.Doodads[i].IsMovable = true;
                    }
                    else if (level.Doodads[i].ModelName == "Wizard1")
                    {
                        BossModelStandardId = i;
                    }
                    else if(level.Doodads[i].ModelName == "Wizard1_Stone")
                    {
                        BossModelStoneId = i;
                    }
                    else if (level.Doodads[i].ModelName == "Wizard")
                    {
                        BossModelHandsId = i;
                    }
                    else if (level.Doodads[i].ModelName == "fire")
                    {
                        FireballModels.Add(i);
                        level.Doodads[i].IsMovable = true;
                        level.Doodads[i].IsActive = true;
                 
                    }
                    else if (level.Doodads[i].ModelName == "laserCircle")
                    {
                        LaserCircleModels.Add(i);
                        level.Doodads[i].IsMovable = true;
                        level.Doodads[i].IsActive = true;
                    }
                    else if(level.Doodads[i].ModelName == "warlock1")
                    {
                        // Summoners are told apart by EditorId: 362, 364 and 366 become the hands
                        // doodads of summoners 1, 2 and 3.
                        if (level.Doodads[i].EditorId == 362)
                        {
                            _firstSummonerHandsModel = i;
                        }
                        else if (level.Doodads[i].EditorId == 364)
                        {
                            _secondSummonerHandsModel = i;
                        }
                        else if (level.Doodads[i].EditorId == 366)
                        {
                            _thirdSummonerHandsModel = i;
                        }
                    }
                    else if (level.Doodads[i].ModelName == "warlockFinal")
                    {
                        // 361, 363 and 365 become the normal doodads of summoners 1, 2 and 3.
                        if (level.Doodads[i].EditorId == 361)
                        {
                            _firstSummonerNormalModel = i;
                        }
                        else if (level.Doodads[i].EditorId == 363)
                        {
                            _secondSummonerNormalModel = i;
                        }
                        else if (level.Doodads[i].EditorId == 365)
                        {
                            _thirdSummonerNormalModel = i;
                        }
                    }
                
                }


                // All six summoner doodads and both boss poses get the movable flag, so their
                // positions can be set later.
                level.Doodads[_firstSummonerHandsModel].IsMovable = true;
                level.Doodads[_firstSummonerNormalModel].IsMovable = true;
                level.Doodads[_secondSummonerHandsModel].IsMovable = true;
                level.Doodads[_secondSummonerNormalModel].IsMovable = true;
                level.Doodads[_thirdSummonerHandsModel].IsMovable = true;
                level.Doodads[_thirdSummonerNormalModel].IsMovable = true;


                level.Doodads[BossModelHandsId].IsMovable = true;
                level.Doodads[BossModelStandardId].IsMovable = true;

            }
        }

        /// <summary>
        /// Reads the position of the active pose doodad: the hands doodad while Casting, the
        /// standard doodad in any other state.
        /// </summary>
        internal Vector3 GetBossPosition()
        {
            if(CurrentModelState == BossModelStates.Casting)
            {
                return _level.Doodads[BossModelHandsId].Position;
            }
            return _level.Doodads[BossModelStandardId].Position;
        }

        /// <summary>
        /// Makes the same choice as GetBossPosition but returns the doodad index.
        /// </summary>
        internal int GetBossModelIndex()
        {
            if(CurrentModelState == BossModelStates.Casting)
            {
                return BossModelHandsId;
            }
            return BossModelStandardId;
        }

        /// <summary>
        /// Moves the active pose to position and puts the inactive pose back at its OrgPosition. It
        /// then rebuilds both doodads' world matrices after the position change.
        /// </summary>
        internal void SetBossPosition(Vector3 position)
        {
            if(CurrentModelState == BossModelStates.Casting)
            {
                _level.Doodads[BossModelStandardId].Position = _level.Doodads[BossModelStandardId].OrgPosition;
                _level.Doodads[BossModelHandsId].Position = position;
            }
            else
            {
                _level.Doodads[BossModelHandsId].Position = _level.Doodads[BossModelHandsId].OrgPosition;
                _level.Doodads[BossModelStandardId].Position = position;
            }
            _level.Doodads[BossModelHandsId].UpdateWorldMatrix();
            _level.Doodads[BossModelStandardId].UpdateWorldMatrix();
        }

        /// <summary>
        /// Switches poses by swapping the two doodads' positions: the newly active doodad appears
        /// where the old one stood, and the old one takes the new one's parked spot. Leaving
        /// Casting returns both hand fires to their OrgPosition. Leaving Standard places them at
        /// the standard doodad's former position plus the stored offsets, which is where the hands
        /// doodad now stands. Asking for the current state does nothing, and any other current
        /// state only refreshes the matrices and records the new state.
        /// </summary>
        internal void SetBossModelState(BossModelStates modelState)
        {
            if(modelState != CurrentModelState)
            {
                if (CurrentModelState == BossModelStates.Casting)
                {
                    Vector3 positionOld = _level.Doodads[BossModelHandsId].Position;
                    Vector3 positionNew = _level.Doodads[BossModelStandardId].Position;
                    _level.Doodads[BossModelHandsId].Position = positionNew;
                    _level.Doodads[BossModelStandardId].Position = positionOld;
                    _level.Doodads[_fireWizardFirstHandModel].Position = _level.Doodads[_fireWizardFirstHandModel].OrgPosition;
                    _level.Doodads[_fireWizardSecondHandModel].Position = _level.Doodads[_fireWizardSecondHandModel].OrgPosition;
                }
                else if (CurrentModelState == BossModelStates.Standard)
                {
                    Vector3 positionOld = _level.Doodads[BossModelStandardId].Position;
                    Vector3 positionNew = _level.Doodads[BossModelHandsId].Position;
                    _level.Doodads[BossModelStandardId].Position = positionNew;
                    _level.Doodads[BossModelHandsId].Position = positionOld;
                    // Example: with the boss standing at (0, 0, 10) and a first-hand offset of (2,
                    // 5, 0), that hand fire goes to (2, 5, 10).
                    _level.Doodads[_fireWizardFirstHandModel].Position = new Vector3(positionOld.X + _firstHandDistance.X,
                                                                                        positionOld.Y + _firstHandDistance.Y,
                                                                                       positionOld.Z + _firstHandDistance.Z);
                    _level.Doodads[_fireWizardSecondHandModel].Position = new Vector3(positionOld.X + _secondHandDistance.X,
                                                                                         positionOld.Y + _secondHandDistance.Y,
                                                                                        positionOld.Z + _secondHandDistance.Z);
                }
                
                _level.Doodads[BossModelHandsId].UpdateWorldMatrix();
                _level.Doodads[BossModelStandardId].UpdateWorldMatrix();
                // The state is stored last, after the swap has read the old state.
                CurrentModelState = modelState;
            }
        }

        /// <summary>
        /// Hides one firefloor group: the downward list in FireFloorDownwards, the upward list in
        /// FireFloorUpwards. Any other state changes nothing.
        /// </summary>
        internal void SetInactiveFireFloorModels(BossFirstLevelStates currentState)
        {
            if (currentState == BossFirstLevelStates.FireFloorDownwards)
            {
                foreach (int m in FirefloorDownwardModels)
                {
                    _level.Doodads[m].IsActive = false;
                }
            }
            else if (currentState == BossFirstLevelStates.FireFloorUpwards)
            {
                foreach (int m in FirefloorUpwardModels)
                {
                    _level.Doodads[m].IsActive = false;
                }
            }

        }

        /// <summary>
        /// Counterpart of SetInactiveFireFloorModels; it shows the group for the given state.
        /// </summary>
        internal void SetActiveFireFloorModels(BossFirstLevelStates currentState)
        {
            if (currentState == BossFirstLevelStates.FireFloorDownwards)
            {
                foreach (int m in FirefloorDownwardModels)
                {
                    _level.Doodads[m].IsActive = true;
                }
            }
            else if (currentState == BossFirstLevelStates.FireFloorUpwards)
            {
                foreach (int m in FirefloorUpwardModels)
                {
                    _level.Doodads[m].IsActive = true;
                }
            }
        }

        /// <summary>
        /// Moves the active pose to position through SetBossPosition, which also resets the
        /// inactive pose, and then sets the active doodad's Transparency to 0.3.
        /// </summary>
        internal void TeleportBoss(Vector3 position)
        {
            SetBossPosition(position);
            if(CurrentModelState == BossModelStates.Casting)
            {
                _level.Doodads[BossModelHandsId].Transparency = 0.3f;
            }
            else
            {
                _level.Doodads[BossModelStandardId].Transparency = 0.3f;
            }
        }

        /// <summary>
        /// Adds timeDifference to the active doodad's Y rotation and rebuilds its matrix, so the
        /// spin advances by exactly the time passed in. The inactive doodad's rotation is left as
        /// it is.
        /// </summary>
        internal void RotateBossContinously(float timeDifference)
        {
            if (CurrentModelState == BossModelStates.Casting)
            {
                    _level.Doodads[BossModelHandsId].Rotation.Y += timeDifference;
                    _level.Doodads[BossModelHandsId].UpdateWorldMatrix();
            }
            else
            {
                    _level.Doodads[BossModelStandardId].Rotation.Y += timeDifference;
                    _level.Doodads[BossModelStandardId].UpdateWorldMatrix();
            }
        }

        /// <summary>
        /// Summoner ids 1 to 3 map to the normal pose while they rise (PrepareSummoners) and to
        /// the hands pose otherwise; any other id gives -1.
        /// </summary>
        internal int GetSummonerModelIndex(int summonerId)
        {
            // The choice reads the boss state held in _level.Boss, not this class's CurrentState
            // field. Only PrepareSummoners selects the normal doodads.
            if(_level.Boss.CurrentState == (int)BossSecondLevelStates.PrepareSummoners)
            {
                if (summonerId == 1)
                {
                    return _firstSummonerNormalModel;
                }
                else if (summonerId == 2)
                {
                    return _secondSummonerNormalModel;
                }
                else if (summonerId == 3)
                {
                    return _thirdSummonerNormalModel;
                }
            }
            else
            {
                if (summonerId == 1)
                {
                    return _firstSummonerHandsModel;
                }
                else if (summonerId == 2)
                {
                    return _secondSummonerHandsModel;
                }
                else if (summonerId == 3)
                {
                    return _thirdSummonerHandsModel;
                }
            }
            return -1;
        }
    }
}
