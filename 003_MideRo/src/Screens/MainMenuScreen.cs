/*
 * Builds the main menu, whose entries get localized text and are enabled or disabled by whether a
 * local profile exists and whether the level data has any active non-cutscene level. Each entry
 * gets a fixed position from an 800x480 layout for the current language, scaled to the real
 * resolution. The selection handlers either push another screen or build a GameplayScreen and hand
 * it to the loading screen. Input is ignored for the first 500 ms after the screen loads or after
 * ResetInputAllowed is called.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Screens.Credits;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;
using FennoLia.Phone;

namespace MideRo.Screens
{
	public class MainMenuScreen : MenuScreen
	{
		private ScreenManager _screenManager;
		private MenuEntry _playGameMenuEntry;
		private MenuEntry _continueGameMenuEntry;
		private MenuEntry _chooseLevelMenuEntry;
		private MenuEntry _optionsMenuEntry;
		private MenuEntry _creditsMenuEntry;
		private MenuEntry _exitMenuEntry;

		/// <summary>
		/// Per-language positions in the 800x480 layout: Y steps by 42 per row, and only X differs
		/// between English, Polish and French so each translated line sits where intended.
		/// </summary>
		private readonly Vector2 _playGameMenuEntryPosition480PEN = new Vector2(324, 152);
		private readonly Vector2 _playGameMenuEntryPosition480PPL = new Vector2(324, 152);
		private readonly Vector2 _playGameMenuEntryPosition480PFR = new Vector2(291, 152);

		private readonly Vector2 _continueGameMenuEntryPosition480PEN = new Vector2(289, 194);
		private readonly Vector2 _continueGameMenuEntryPosition480PFR = new Vector2(266, 194);
		private readonly Vector2 _continueGameMenuEntryPosition480PPL = new Vector2(294, 194);

		private readonly Vector2 _chooseLevelMenuEntryPosition480PEN = new Vector2(301, 236);
		private readonly Vector2 _chooseLevelMenuEntryPosition480PFR = new Vector2(262, 236);
		private readonly Vector2 _chooseLevelMenuEntryPosition480PPL = new Vector2(284, 236);

		private readonly Vector2 _optionsMenuEntryPosition480PEN = new Vector2(343, 278);
		private readonly Vector2 _optionsMenuEntryPosition480PFR = new Vector2(343, 278);
		private readonly Vector2 _optionsMenuEntryPosition480PPL = new Vector2(352, 278);

		private readonly Vector2 _creditsMenuEntryPosition480PEN = new Vector2(346, 320);
		private readonly Vector2 _creditsMenuEntryPosition480PFR = new Vector2(330, 320);
		private readonly Vector2 _creditsMenuEntryPosition480PPL = new Vector2(336, 320);

		private readonly Vector2 _exitMenuEntryPosition480PEN = new Vector2(376, 362);
		private readonly Vector2 _exitMenuEntryPosition480PFR = new Vector2(359, 362);
		private readonly Vector2 _exitMenuEntryPosition480PPL = new Vector2(345, 362);
		/// <summary>
		/// Scale factors from the 800x480 layout to the current resolution; at 1280x720 they are
		/// 1.6 and 1.5.
		/// </summary>
		private float _xDivision;
		private float _yDivision;
		/// <summary>
		/// Stays false until 500 ms have passed since _timeScreenLoaded, so a tap that opened this
		/// screen is not taken as a menu choice.
		/// </summary>
		private bool _inputAllowed;
		private DateTime _timeScreenLoaded = DateTime.Now;

		/// <summary>
		/// CurrentScreen is set first because every MenuEntry below captures it, and MenuEntry uses
		/// that value to pick its text scale at 720p.
		/// </summary>
		public MainMenuScreen(ScreenManager screenManager, bool reloadLevelData)
			: base(string.Empty)
		{
			screenManager.CurrentScreen = Screens.MainMenu;
			this._screenManager = screenManager;

			// Level data must be reloaded before levelsAvailable reads LevelData further down.
			if (reloadLevelData)
				screenManager.InitLevelData();

			// The float divisors keep the ratios fractional; integer division would turn 1280/800
			// into 1.
			_xDivision = Settings.xRes/ 800.0f;
			_yDivision = Settings.yRes/ 480.0f;

			var playGameMenuEntryText = LocalizationHelper.GetText(LocalizationStrings.MenuNewGame);
			var continueGameMenuEntryText = LocalizationHelper.GetText(LocalizationStrings.MenuContinueGame);
			var chooseLevelMenuEntryText = LocalizationHelper.GetText(LocalizationStrings.MenuChooseLevel);
			var optionsMenuEntryText = LocalizationHelper.GetText(LocalizationStrings.MenuOptions);
			var creditsMenuEntryText = LocalizationHelper.GetText(LocalizationStrings.MenuCredits);
			var exitMenuEntryText = LocalizationHelper.GetText(LocalizationStrings.MenuExit);
			LocalizationHelper.GetText(LocalizationStrings.MenuAchievements);

			// A null profile means there is no saved game, so Continue and Choose Level are
			// created disabled.
			var profileInformation = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();

			_playGameMenuEntry = new MenuEntry(_screenManager.CurrentScreen,playGameMenuEntryText,true);
			_playGameMenuEntry.Selected += PlayGameMenuEntry_Selected;
			MenuEntries.Add(_playGameMenuEntry);

			_continueGameMenuEntry = new MenuEntry(_screenManager.CurrentScreen,continueGameMenuEntryText, profileInformation != null);
			_continueGameMenuEntry.Selected += ContinueGameMenuEntrySelected;
			MenuEntries.Add(_continueGameMenuEntry);

			// True only when a profile exists and at least one active level is not a cut scene; it
			// also gates the Facebook notice below.
			bool levelsAvailable = profileInformation != null && screenManager.LevelData.Any(x => x.Item2.IsActive && x.Item2.LevelKind != LevelKind.CutScene);
			_chooseLevelMenuEntry = new MenuEntry(_screenManager.CurrentScreen,chooseLevelMenuEntryText, levelsAvailable);
			_chooseLevelMenuEntry.Selected += ChooseLevelMenuEntry_Selected;
			MenuEntries.Add(_chooseLevelMenuEntry);

			_optionsMenuEntry = new MenuEntry(_screenManager.CurrentScreen,optionsMenuEntryText, true);
			_optionsMenuEntry.Selected += OptionsMenuEntry_Selected;
			MenuEntries.Add(_optionsMenuEntry);

			_creditsMenuEntry = new MenuEntry(_screenManager.CurrentScreen,creditsMenuEntryText, true);
			_creditsMenuEntry.Selected += CreditsMenuEntry_Selected;
			MenuEntries.Add(_creditsMenuEntry);

			// The exit entry exists only off phones or on Android without physical keys; elsewhere
			// _exitMenuEntry stays null, which is why later code checks for it. This constructor
			// overload always sets IsActive to true.
			if (!Settings.IsPhone || (Settings.PhoneType == PhoneType.Android && !Settings.PhoneHasPhysicalKeys))
			{
				_exitMenuEntry = new MenuEntry(_screenManager.CurrentScreen,exitMenuEntryText, string.Empty);
				_exitMenuEntry.Selected += OnCancel;
				MenuEntries.Add(_exitMenuEntry);
			}

			// Must run after all entries exist, since it writes ForcedPosition on each of them.
			SetTextPositions();

			if (Settings.PhoneType == PhoneType.Android && (ScreenManager != null && (ScreenManager.GameStateManagementGame != null)))
				PhoneHelpersLibrary.Instance.KeepScreenAwakeOff(ScreenManager.GameStateManagementGame.AndroidActivity);

			// The notice is scheduled 5 s ahead only when there is internet access, it has not
			// been shown yet, levels are available and the launch count is a positive multiple of
			// 3: a count of 6 schedules it, while 4 or 0 do not. The flag stops a second schedule
			// while the flag is still set.
			if (PhoneHelpersLibrary.Instance.IsInternetAccess() && !PersistedBetweenLevels.Instance.ShowedFbNotification)
				if (levelsAvailable)
					if (Settings.Instance.Configuration.Launched > 0 && Settings.Instance.Configuration.Launched % 3 == 0)
					{
						ScreenManager.NotifyFacebookLeft = DateTime.Now.AddSeconds(5);
						PersistedBetweenLevels.Instance.ShowedFbNotification = true;
					}

			// An achievements notice is scheduled only if none is pending and achievements are not
			// working.
			if (!ScreenManager.NotifyAchievements.HasValue)
				if (!PhoneAchievements.Instance.AreAchievementsWorking())
					ScreenManager.NotifyAchievements = DateTime.Now.AddSeconds(5);
		}

		/// <summary>
		/// Opens the achievements view when achievements work; otherwise it schedules the same
		/// 5-second notice as the constructor.
		/// </summary>
		void AchievementsMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
			if (PhoneAchievements.Instance.AreAchievementsWorking())
				PhoneAchievements.Instance.ShowAchievements();
			else ScreenManager.NotifyAchievements = DateTime.Now.AddSeconds(5);
		}

		/// <summary>
		/// Restarts the 500 ms input delay, as if the screen had just loaded.
		/// </summary>
		public void ResetInputAllowed()
		{
			_inputAllowed = false;
			_timeScreenLoaded = DateTime.Now;
		}

		private void CreditsMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.AddScreen(new CreditsScreen(_screenManager), e.PlayerIndex);
		}

		/// <summary>
		/// Languages other than English, French and Polish leave ForcedPosition unset. The exit
		/// check repeats the constructor's condition, so _exitMenuEntry is non-null whenever it is
		/// used here.
		/// </summary>
		private void SetTextPositions()
		{
			if (Settings.Language == LocalizationLanguages.English)
			{
				_playGameMenuEntry.ForcedPosition = SetPositionForResolution(_playGameMenuEntryPosition480PEN);
				_continueGameMenuEntry.ForcedPosition = SetPositionForResolution(_continueGameMenuEntryPosition480PEN);
				_chooseLevelMenuEntry.ForcedPosition = SetPositionForResolution(_chooseLevelMenuEntryPosition480PEN);
				_optionsMenuEntry.ForcedPosition = SetPositionForResolution(_optionsMenuEntryPosition480PEN);
				_creditsMenuEntry.ForcedPosition = SetPositionForResolution(_creditsMenuEntryPosition480PEN);
				if (!Settings.IsPhone || (Settings.PhoneType == PhoneType.Android && !Settings.PhoneHasPhysicalKeys))
					_exitMenuEntry.ForcedPosition = SetPositionForResolution(_exitMenuEntryPosition480PEN);
			}
			else if (Settings.Language == LocalizationLanguages.French)
			{
				_playGameMenuEntry.ForcedPosition = SetPositionForResolution(_playGameMenuEntryPosition480PFR);
				_continueGameMenuEntry.ForcedPosition = SetPositionForResolution(_continueGameMenuEntryPosition480PFR);
				_chooseLevelMenuEntry.ForcedPosition = SetPositionForResolution(_chooseLevelMenuEntryPosition480PFR);
				_optionsMenuEntry.ForcedPosition = SetPositionForResolution(_optionsMenuEntryPosition480PFR);
				_creditsMenuEntry.ForcedPosition = SetPositionForResolution(_creditsMenuEntryPosition480PFR);
				if (!Settings.IsPhone || (Settings.PhoneType == PhoneType.Android && !Settings.PhoneHasPhysicalKeys))
					_exitMenuEntry.ForcedPosition = SetPositionForResolution(_exitMenuEntryPosition480PFR);
			}
			else if (Settings.Language == LocalizationLanguages.Polish)
			{
				_playGameMenuEntry.ForcedPosition = SetPositionForResolution(_playGameMenuEntryPosition480PPL);
				_continueGameMenuEntry.ForcedPosition = SetPositionForResolution(_continueGameMenuEntryPosition480PPL);
				_chooseLevelMenuEntry.ForcedPosition = SetPositionForResolution(_chooseLevelMenuEntryPosition480PPL);
				_optionsMenuEntry.ForcedPosition = SetPositionForResolution(_optionsMenuEntryPosition480PPL);
				_creditsMenuEntry.ForcedPosition = SetPositionForResolution(_creditsMenuEntryPosition480PPL);
				if (!Settings.IsPhone || (Settings.PhoneType == PhoneType.Android && !Settings.PhoneHasPhysicalKeys))
					_exitMenuEntry.ForcedPosition = SetPositionForResolution(_exitMenuEntryPosition480PPL);
			}
		}

		/// <summary>
		/// Scales each axis on its own; for example, (324, 152) at 1280x720 becomes (518.4, 228).
		/// </summary>
		private Vector2 SetPositionForResolution(Vector2 position)
		{
			return new Vector2(position.X * _xDivision, position.Y * _yDivision);
		}

		/// <summary>
		/// The profile is created on a separate task while the background logic stops, the top
		/// screen is removed and the intro cut scene starts loading. The final Wait blocks until
		/// that task has finished.
		/// </summary>
		internal void StartNewGame()
		{
			var t = new Task(() => { ProcessCreateProfileLogic();});
			t.Start();

			ScreenManager.BackgroundScreen.StopLogic();
			ScreenManager.RemoveLastScreen();
			// On phones the intro's asset path comes from PrepareCutScenePath, as for every other
			// cut scene; elsewhere the full data path is needed.
			var levelPath = LibraryOthers.PrepareCutScenePath(LevelEnum.intro);
			if (!Settings.IsPhone)
				levelPath = @"Data\Levels\CutScenes\Intro.xml";
			ScreenManager.GamePlayScreen = new GameplayScreen(_screenManager, levelPath, LevelKind.CutScene, true);
			LoadingScreen.LoadingScreen.Load(ScreenManager, true, PlayerIndex.One, ScreenManager.GamePlayScreen);
			t.Wait();
		}

		/// <summary>
		/// Builds a fresh local profile that starts at level id 1 with a new GUID. On a real phone
		/// it also starts a remote record that shares that ProfileGuid but has its own Id and a UTC
		/// create time.
		/// </summary>
		private void ProcessCreateProfileLogic()
		{
			var profileInformation = new ProfileInformationLocal
			{
				PhoneDeviceManufacturer = Settings.PhoneDeviceManufacturer,
				PhoneDeviceName = Settings.PhoneDeviceName,
				CreateTime = DateTime.Now,
				CurrentLevelId = 1,
				ProfileGuid = Guid.NewGuid().ToString()
			};
			Task t = null;
			if (Settings.IsRealPhone)
				Task.Factory.StartNew(async () =>
				{
					await PlatformerServicesMono.Repository.ProfileRepository.Instance.CreateRecord(new PlatformerServices.Domain.Data.ProfileInformation
					{
						Id = Guid.NewGuid().ToString(),
						CreateTime = DateTime.UtcNow,
						ProfileGuid = profileInformation.ProfileGuid,
						PhoneDeviceManufacturer = Settings.PhoneDeviceManufacturer,
						PhoneDeviceName = Settings.PhoneDeviceName,
						PhoneType = 0 //android
					});
				});
			// After this save, LoadLocalProfileInformation returns a profile, so Continue and Play
			// Game take their profile-exists paths.
			PersistedBetweenLevels.Instance.FileManager.SaveLocalProfileInformation(profileInformation);
			if (t != null)
				t.Wait();
		}

		private void OptionsMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.AddScreen(new OptionsMenuScreen(_screenManager), e.PlayerIndex);
		}

		/// <summary>
		/// With no saved profile a new game starts at once; otherwise a warning screen, given this
		/// menu, appears before anything is overwritten.
		/// </summary>
		private void PlayGameMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
			var profileInformation = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
			if (profileInformation == null)
				StartNewGame();
			else ScreenManager.AddScreen(new WarningProfileExistsScreen(_screenManager, this), PlayerIndex.One);
		}

		/// <summary>
		/// The condition is re-checked on selection. The Any test also guards Min, which throws on
		/// an empty sequence.
		/// </summary>
		private void ChooseLevelMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
			var profileInformation = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
			if (profileInformation != null && _screenManager.LevelData.Any(x => x.Item2.IsActive && x.Item2.LevelKind != LevelKind.CutScene))
			{
				// The level screen opens at the lowest active non-cutscene LevelId; with active
				// ids 3, 5 and 7 it opens at 3.
				var openMenu = _screenManager.LevelData.Where(x => x.Item2.IsActive && x.Item2.LevelKind != LevelKind.CutScene).Min(d => d.Item2.LevelId);
				ScreenManager.AddScreen(new ChooseLevelMenuScreen(_screenManager,openMenu, null), e.PlayerIndex);
			}
		}

		/// <summary>
		/// Positions are recomputed along with the text, because the X offsets depend on the
		/// language.
		/// </summary>
		public override void UpdateLanguage()
		{
			_playGameMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuNewGame);
			_continueGameMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuContinueGame);
			_chooseLevelMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuChooseLevel);
			_optionsMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptions);
			_creditsMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuCredits);
			if (_exitMenuEntry != null)
				_exitMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuExit);
			SetTextPositions();
		}

		/// <summary>
		/// The call that flips _inputAllowed does not pass input to the menu, so the first input
		/// handled comes on the next call after 500 ms.
		/// </summary>
		public override void HandleInput(InputState input)
		{
			if (_inputAllowed)
			{
				base.HandleInput(input);
				ProcessSpeakerFacebookInstagram(input, true, true);
			}
			else if (DateTime.Now - _timeScreenLoaded > new TimeSpan(0, 0, 0, 0, 500))
				_inputAllowed = true;
		}

		/// <summary>
		/// Resumes from the saved CurrentLevelId; with no saved profile nothing happens.
		/// </summary>
		private void ContinueGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			var info = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
			if (info != null)
			{
				// Cut scene ids get their path from PrepareCutScenePath, and regular levels get
				// theirs from the matching LevelData entry's Item1. The background logic is
				// stopped only on the regular-level path.
				if (LibraryOthers.IsCutScene((LevelEnum)info.CurrentLevelId))
					ScreenManager.GamePlayScreen = new GameplayScreen(ScreenManager,
																						LibraryOthers.PrepareCutScenePath((LevelEnum)info.CurrentLevelId),
																						LevelKind.CutScene, true);
				else
				{
					var levelMetadata = LevelManager.Instance.GetLevelMetadataForLevelId(info.CurrentLevelId);
					var levelPath = ScreenManager.LevelData.Find(s => s.Item2.LevelId == levelMetadata.LevelId).Item1;
					ScreenManager.BackgroundScreen.StopLogic();
					ScreenManager.GamePlayScreen = new GameplayScreen(ScreenManager, levelPath, LevelKind.Regular, true);
				}
				LoadingScreen.LoadingScreen.Load(ScreenManager, true, PlayerIndex.One, ScreenManager.GamePlayScreen);
			}
		}

		/// <summary>
		/// Cancel on the main menu exits the game.
		/// </summary>
		protected override void OnCancel(PlayerIndex playerIndex)
		{
			ScreenManager.Game.Exit();
		}
	}
}
