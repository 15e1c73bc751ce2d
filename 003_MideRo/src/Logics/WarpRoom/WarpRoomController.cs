/*
 * Runs the warp-room sequence as a lazily created singleton that Init must prepare with the level
 * before Update is called each frame. Init sums the saved per-level diamonds, decides whether the
 * bonus is unlocked, and caches doodad indices for the digit models plus tile indices for the two
 * passages. Update then moves through three phases: wait for the player to step into a trigger
 * area, drive the cutscene while the counter and the boss door finish, then hand input back and
 * reset all state. Diamond counting runs alongside, rolling a three-digit counter made of placed
 * doodads from zero up to the saved total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics;
using MideRo.Logics.CutScene;
using MideRo.Player;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Logics.WarpRoom
{
    public class WarpRoomController
    {
        /// <summary>
        /// Created on first access to Instance; Lazy's default mode makes that creation thread
        /// safe.
        /// </summary>
        private static readonly Lazy<WarpRoomController> Lazy = new Lazy<WarpRoomController>(() => new WarpRoomController());

        /// <summary>
        /// The check flag becomes true when the player enters the trigger area, and the counting
        /// flag keeps CountDiamonds running each call until Cleanup clears it.
        /// </summary>
        public bool IsCheckForDiamondsInitialized;
        public bool IsBonusEnabled;
        public bool IsCountingDiamondsInitialized;

        /// <summary>
        /// Editor ids of the door doodads; FindRealModelId turns them into indices into
        /// Level.Doodads.
        /// </summary>
        public const int BonusDoorModelEditorId = 79;
        public const int BossDoorModelEditorId = 80;
        /// <summary>
        /// IsReadyForPlayerMovement compares the boss door's Y to this value with exact float
        /// equality, so the door must be set to exactly this number.
        /// </summary>
        public const float DoorFinalY = -3.1f;

        private const string DiamondTextFormatting = "000";
        /// <summary>
        /// Denominator for how far the bonus door sinks while counting.
        /// </summary>
        private const int TotalPossibleDiamonds = 276;
        private const string BonusAchievementId = "YOUR_BONUS_ACHIEVEMENT_ID";

        /// <summary>
        /// Indices into Level.Doodads, not editor ids; Init fills them and Cleanup zeroes them.
        /// </summary>
        private int _diamondRealModelId;
        private int _xCharRealModelId;
        private Level _level;
        private Camera _camera;
        private ScreenManager _screenManager;
        private List<int> _bossLevelTiles;
        private List<int> _bonusLevelTiles;
        private int _numberOfDiamonds;
        /// <summary>
        /// Counter value reached so far; a float so that fractional per-call increments accumulate,
        /// rounded up for display.
        /// </summary>
        private float _currentDiamondsNumber;
        /// <summary>
        /// Maps each digit to three doodad indices, one per display slot, so the same digit can
        /// appear in several slots at once, as in 111.
        /// </summary>
        private Dictionary<int, List<int>> _numbersModels;
        private bool _isFinished;
        private bool _diamondsCounted;
        /// <summary>
        /// Diamonds per unit of timeDifference, set to a fifth of the total, so counting to any
        /// nonzero total takes about five units.
        /// </summary>
        private float _speedDiamondCounting;

        private Vector3 _diamondPosition = new Vector3(20f, 2.25f, -14f);
        private Vector3 _firstNumberPosition = new Vector3(20.8f, 2.4f, -13.5f);
        private Vector3 _secondNumberPosition = new Vector3(21f, 2.3f, -13f);
        private Vector3 _thirdNumberPosition = new Vector3(21.2f, 2.15f, -12.5f);
        private Vector3 _xCharPosition = new Vector3(20.6f, 2.45f, -14f);
        /// <summary>
        /// Text the counter showed at its last change; a slot is only updated where its digit
        /// differs from this.
        /// </summary>
        private string _prevDiamondText = "000";

        public static WarpRoomController Instance => Lazy.Value;

        public WarpRoomController()
        {
        }

        /// <summary>
        /// Returns the controller to its pre-Init state so a later visit starts fresh; _isFinished
        /// stays true, so Update keeps returning early until Init clears it.
        /// </summary>
        private void Cleanup()
        {
            _level = null;
            _camera = null;

            _diamondsCounted = false;
            _numberOfDiamonds = 0;
            _currentDiamondsNumber = 0;

            IsCheckForDiamondsInitialized = false;
            IsCountingDiamondsInitialized = false;
            IsBonusEnabled = false;

            _bossLevelTiles = null;
            _bonusLevelTiles = null;
            _numbersModels = null;
            _diamondRealModelId = 0;
            _xCharRealModelId = 0;
        }

        /// <summary>
        /// Must run before Update, since Update and CountDiamonds index _level and the cached lists
        /// without checks.
        /// </summary>
        public void Init(Level level, Camera camera, ScreenManager screenManager)
        {
            _level = level;
            _camera = camera;
            _screenManager = screenManager;

            if (_isFinished)
            {
                _isFinished = false;
            }

            var profile = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
            // Sums diamonds over all saved levels, and a null dictionary falls back to 200.
            // Example: levels holding 100 and 95 give 195.
            _numberOfDiamonds = profile.DiamondsPerLevel != null
                ? profile.DiamondsPerLevel.Select(x => x.Value).Sum()
                : 200;

            // Whole counts must reach 194 to pass this threshold; the fallback of 200 passes it.
            IsBonusEnabled = _numberOfDiamonds > 193.2;
            _speedDiamondCounting = 0.2f * _numberOfDiamonds;

            // Grid coordinates are resolved to tile indices once here, for
            // AllowStandingOnBossPassage and AllowStandingOnBonusPassage.
            _bossLevelTiles = new List<int>();
            _bossLevelTiles.Add(_level.FindTile(21, 7).Index);
            _bossLevelTiles.Add(_level.FindTile(21, 6).Index);
            _bossLevelTiles.Add(_level.FindTile(20, 6).Index);
            _bossLevelTiles.Add(_level.FindTile(20, 5).Index);

            _bonusLevelTiles = new List<int>();
            _bonusLevelTiles.Add(_level.FindTile(20, 14).Index);
            _bonusLevelTiles.Add(_level.FindTile(21, 14).Index);
            _bonusLevelTiles.Add(_level.FindTile(21, 13).Index);
            _bonusLevelTiles.Add(_level.FindTile(21, 12).Index);

            // The models for digit d have editor ids 82 + 3d through 84 + 3d, in slot order; for 7
            // that is 103, 104 and 105.
            _numbersModels = new Dictionary<int, List<int>>()
            {
                { 0, new List<int>() { FindRealModelId(82), FindRealModelId(83), FindRealModelId(84) } },
                { 1, new List<int>() { FindRealModelId(85), FindRealModelId(86), FindRealModelId(87) } },
                { 2, new List<int>() { FindRealModelId(88), FindRealModelId(89), FindRealModelId(90) } },
                { 3, new List<int>() { FindRealModelId(91), FindRealModelId(92), FindRealModelId(93) } },
                { 4, new List<int>() { FindRealModelId(94), FindRealModelId(95), FindRealModelId(96) } },
                { 5, new List<int>() { FindRealModelId(97), FindRealModelId(98), FindRealModelId(99) } },
                { 6, new List<int>() { FindRealModelId(100), FindRealModelId(101), FindRealModelId(102) } },
                { 7, new List<int>() { FindRealModelId(103), FindRealModelId(104), FindRealModelId(105) } },
                { 8, new List<int>() { FindRealModelId(106), FindRealModelId(107), FindRealModelId(108) } },
                { 9, new List<int>() { FindRealModelId(109), FindRealModelId(110), FindRealModelId(111) } }
            };

            _diamondRealModelId = FindRealModelId(81);
            _xCharRealModelId = FindRealModelId(112);
        }

        /// <summary>
        /// Linear search returning the index of the first doodad with the given editor id, or -1 if
        /// none has it; the result is a list index, not an id.
        /// </summary>
        private int FindRealModelId(int editorId)
        {
            for (var i = 0; i < _level.Doodads.Count; i++)
            {
                if (_level.Doodads[i].EditorId == editorId)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Only the first phase branch that applies runs per call, and counting runs after it, so
        /// the hand-back phase can run no earlier than the call after the one that finishes
        /// counting.
        /// </summary>
        public void Update(GameTime gameTime, float timeDifference, Player.Player player)
        {
            if (_isFinished)
                return;

            // Wait until player enters the area
            if (!IsCheckForDiamondsInitialized)
            {
                // The box has zero height, so the player's Y is flattened to 0 before the test;
                // points on the box's edges count as inside because only Disjoint is excluded.
                var playerOnArea = new BoundingBox(new Vector3(16f, 0f, -11f), new Vector3(18f, 0f, -9f));
                var isInArea = playerOnArea.Contains(new Vector3(player.Position.X, 0, player.Position.Z)) != ContainmentType.Disjoint;

                if (isInArea)
                {
                    player.UserInputEnabled = false;
                    IsCheckForDiamondsInitialized = true;
                    IsCountingDiamondsInitialized = true;
                    player.SetAnimation(Others.Milkshape.AnimationKinds.Stand);
                    // Saving happens on entry, before counting finishes, and uses the bonus flag
                    // that Init already decided.
                    SaveUnlockedLevelsInProfile();

                    CutSceneController.Instance.Init(null, null, _level, player, _camera, null, _level.Metadata.LevelId, null);
                }
            }
            // Wait untill box with diamonds is veiwable and player is at close and the door to boss and bonus level ar open
            else if (!IsReadyForPlayerMovement())
            {
                // Runs each call until the boss door sits at DoorFinalY and the counter has
                // finished.
                CutSceneController.Instance.Update(gameTime, timeDifference);
            }
            // Give control back to the player once the doors are open
            else if (!player.UserInputEnabled)
            {
                // Player input is still off only until this branch runs, so the achievement unlock
                // and the hand-back happen once per visit.
                if (IsBonusEnabled) 
                {
                    Phone.PhoneAchievements.Instance.UnlockAchievement(BonusAchievementId);
                }
			
                CutSceneController.Instance.Cleanup(false);
                player.UserInputEnabled = true;
                IsCheckForDiamondsInitialized = false;
                _isFinished = true;

                // Clean warproom controller when finished because everything can be initialized when player visits warp room again
                Cleanup();
            }

            // Cleanup above clears this flag, so counting stops on the same call that finishes the
            // sequence and never touches the nulled level.
            if (IsCountingDiamondsInitialized)
            {
                CountDiamonds(gameTime, timeDifference);
            }
        }

        // Save Progress
        private void SaveUnlockedLevelsInProfile()
        {
            // Reloads the profile rather than reusing the one read in Init, then writes back the
            // refreshed CreateTime and the bonus flag.
            var profile = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
            profile.CreateTime = DateTime.Now; // Profile time also needs to update
            profile.IsBonusLevelUnlocked = IsBonusEnabled;

            PersistedBetweenLevels.Instance.FileManager.SaveLocalProfileInformation(profile);

            _screenManager.SetActiveLevel();
        }

        // Wait until player is ready to move (Door puzzle)
        public bool IsReadyForPlayerMovement() => _level.Doodads[FindRealModelId(BossDoorModelEditorId)].Position.Y == DoorFinalY && _diamondsCounted;

        // Count the diamonds
        private void CountDiamonds(GameTime gameTime, float timeDifference)
        {
            // Put timer diamond in position
            _level.Doodads[_diamondRealModelId].Position = _diamondPosition;
            // Diamond and X models are placed again on every call, each Position change followed
            // by UpdateWorldMatrix as all moves in this class are.
            _level.Doodads[_diamondRealModelId].UpdateWorldMatrix();

            // Put X char in position
            _level.Doodads[_xCharRealModelId].Position = _xCharPosition;
            _level.Doodads[_xCharRealModelId].UpdateWorldMatrix();

            string diamondsTextString;


            // If bonus level is not enabled
            if (!IsBonusEnabled)
            {
                // Bonus level door going down
                var doorYToChange = (_currentDiamondsNumber / TotalPossibleDiamonds) * 2.5f;
                // While the bonus stays locked, the bonus door sinks below its original Y in
                // proportion to the count. Example: a count of 193 gives 193 / 276 * 2.5, about
                // 1.75.
                var bonusDoorModelRealId = FindRealModelId(BonusDoorModelEditorId);
                _level.Doodads[bonusDoorModelRealId].Position = new Vector3(_level.Doodads[bonusDoorModelRealId].Position.X, _level.Doodads[bonusDoorModelRealId].OrgPosition.Y - doorYToChange, _level.Doodads[bonusDoorModelRealId].Position.Z);
                _level.Doodads[bonusDoorModelRealId].UpdateWorldMatrix();
            }


            // Count diamonds until maximum is reached
            diamondsTextString = DiamondTextFormatting;

            // Example: 200 diamonds give a speed of 40, so a timeDifference of 0.016 adds 0.64 and
            // Ceiling shows 001 on the first call. A total of 0 makes the speed 0 and goes
            // straight to the else branch, finishing at once.
            if (_currentDiamondsNumber < _numberOfDiamonds)
            {
                _currentDiamondsNumber = _currentDiamondsNumber + (timeDifference * _speedDiamondCounting);
                diamondsTextString = ((int)Math.Ceiling(_currentDiamondsNumber)).ToString(DiamondTextFormatting);
                GameConsole.Instance.WriteLine(diamondsTextString);
            }
            else
            {
                // Clamping snaps any overshoot from the last increment back to the exact total
                // before counting is marked done.
                _currentDiamondsNumber = _numberOfDiamonds;
                diamondsTextString = _currentDiamondsNumber.ToString(DiamondTextFormatting);
                _diamondsCounted = true;
            }


            // Slot-by-slot swap: the old digit's model for a slot returns to its original position
            // and the new digit's model for that slot moves in. Example: 009 to 010 changes the
            // second slot from 0 to 1 and the third from 9 to 0, leaving the first untouched.
            // Because the text starts as 000, a slot that stays 0 never has its zero model moved.
            if (_prevDiamondText != diamondsTextString)
            {
                var firstDigit = int.Parse(diamondsTextString[0].ToString());
                var prevFirstDigit = int.Parse(_prevDiamondText[0].ToString());
                if (firstDigit != prevFirstDigit)
                {
                    // Reset prev first number replace it with new number
                    var firstModelToMove = _numbersModels[prevFirstDigit][0];
                    _level.Doodads[firstModelToMove].Position = _level.Doodads[firstModelToMove].OrgPosition;
                    _level.Doodads[firstModelToMove].UpdateWorldMatrix();

                    // Put in the first digit as first position
                    var firstOrgModelId = _numbersModels[firstDigit][0];
                    _level.Doodads[firstOrgModelId].Position = _firstNumberPosition;
                    _level.Doodads[firstOrgModelId].UpdateWorldMatrix();
                }

                var secondDigit = int.Parse(diamondsTextString[1].ToString());
                var prevSecondDigit = int.Parse(_prevDiamondText[1].ToString());
                if (secondDigit != prevSecondDigit)
                {
                    // Reset prev second number replace it with new number
                    var secondModelToMove = _numbersModels[prevSecondDigit][1];
                    _level.Doodads[secondModelToMove].Position = _level.Doodads[secondModelToMove].OrgPosition;
                    _level.Doodads[secondModelToMove].UpdateWorldMatrix();

                    // Put in the second digit as second position
                    var secondOrgModelId = _numbersModels[secondDigit][1];
                    _level.Doodads[secondOrgModelId].Position = _secondNumberPosition;
                    _level.Doodads[secondOrgModelId].UpdateWorldMatrix();
                }

                var thirdDigit = int.Parse(diamondsTextString[2].ToString());
                var prevThirdDigit = int.Parse(_prevDiamondText[2].ToString());
                if (thirdDigit != prevThirdDigit)
                {
                    // Reset prev third number replace it with new number
                    var thirdModelToMove = _numbersModels[prevThirdDigit][2];
                    _level.Doodads[thirdModelToMove].Position = _level.Doodads[thirdModelToMove].OrgPosition;
                    _level.Doodads[thirdModelToMove].UpdateWorldMatrix();

                    // Put in the third digit as third position
                    var thirdOrgModelId = _numbersModels[thirdDigit][2];
                    _level.Doodads[thirdOrgModelId].Position = _thirdNumberPosition;
                    _level.Doodads[thirdOrgModelId].UpdateWorldMatrix();
                }

                // Stored only when the text changed, which is what the per-slot comparisons above
                // rely on.
                _prevDiamondText = diamondsTextString;
            }
        }

        /// <summary>
        /// Requires Init first, since Cleanup sets the cached tile lists to null.
        /// </summary>
        internal void AllowStandingOnBonusPassage()
        {
            foreach (var item in _bonusLevelTiles)
            {
                _level.Tiles[item].PlayerCanStand = true;
            }
        }

        /// <summary>
        /// Same precondition as the bonus passage: the boss tile list exists only between Init and
        /// Cleanup.
        /// </summary>
        internal void AllowStandingOnBossPassage()
        {
            foreach (var item in _bossLevelTiles)
            {
                _level.Tiles[item].PlayerCanStand = true;
            }
        }
    }
}
