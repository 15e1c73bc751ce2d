/*
 * Builds and runs the options menu as a two-column layout: the left column holds the setting
 * labels and the action entries, and the right column shows each setting's current value. The
 * constructor loads the static setting fields from the saved configuration or from defaults, and
 * fills in the entry texts. It then places every entry by row and column, scaled from an 800x480
 * base, and corrects the value and button positions for the current language. Values change
 * through Selected handlers off phone and through touch hit-testing in Update, each followed by
 * SetMenuEntryText and sometimes FixPositionsOfValues. Saving writes a Configuration only when it
 * differs from the last one saved here, then closes the screen toward the main menu or a restart
 * screen.
 */
using System;
using MideRo.FileManager;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Screens.Manager;
using FennoLia.Phone;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace MideRo.Screens
{
	/// <summary>
	/// The options screen is brought up over the top of the main menu screen,
	/// and gives the user a chance to configure the game in various ways.
	/// </summary>
	class OptionsMenuScreen : MenuScreen
	{
		#region Fields

		/// <summary>
		/// Scale factors from the 800x480 base layout to the current resolution; at 1280x720, _divX
		/// is 1.6 and _divY is 1.5, and every hard-coded base coordinate below is multiplied by
		/// them.
		/// </summary>
		static readonly float _divX = Settings.xRes/800.0f;
		static readonly float _divY = Settings.yRes/480.0f;

		private readonly ScreenManager _screenManager;
		private readonly MenuEntry _musicMenuEntry;
		private readonly MenuEntry _musicMenuValueEntry;
		private readonly MenuEntry _languageMenuEntry;
		private readonly MenuEntry _languageMenuValueEntry;
		private readonly MenuEntry _conserveBatteryMenuEntry;
		private readonly MenuEntry _conserveBatteryMenuValueEntry;
		private readonly MenuEntry _soundMenuEntry;
		private readonly MenuEntry _soundMenuValueEntry;
		private readonly MenuEntry _qualityMenuEntry;
		private readonly MenuEntry _qualityMenuValueEntry;
		private MenuEntry _defaultMenuEntry;
		private readonly MenuEntry _saveMenuEntry;
		private MenuEntry _backMenuEntry;
		/// <summary>
		/// Last configuration this instance wrote. It starts null, so the first save from a newly
		/// opened screen always writes; later saves are skipped while BuildConfiguration returns an
		/// equal object.
		/// </summary>
		private Configuration _lastSavedConfiguration;

		/// <summary>
		/// Column X positions for the layout loop: labels at 100, the action entries at 250, and
		/// the value column alternating between 400 and 460 base units. _startPosX itself is
		/// reassigned while the entries are placed.
		/// </summary>
		int _startPosX = (int)(100*_divX);
		int _startPosXCol2 = (int)(400*_divX);
		int _startPosXCol2Middle = (int)(460 * _divX);
		int _startPosXMiddle = (int)(250 * _divX);

		/// <summary>
		/// Row 0 top and row spacing; at 800x480, row 3 lands at 10 + 134 + 3 * 42 = 270.
		/// </summary>
		int _startPosY = (int) (134*_divY);
		int _lineHeight = (int)(42*_divY);

		/// <summary>
		/// Base 480p positions of the default and save entries for each language; SetTextPositions
		/// scales them by the resolution factors.
		/// </summary>
		private Vector2 _defaultMenuEntryPosition480pEN = new Vector2(207, 348);
		private Vector2 _defaultMenuEntryPosition480pFR = new Vector2(128, 348);
		private Vector2 _defaultMenuEntryPosition480pPL = new Vector2(138, 348);
		private Vector2 _saveSettingsMenuEntryPosition480pEN = new Vector2(250, 390);
		private Vector2 _saveSettingsMenuEntryPosition480pFR = new Vector2(160, 390);
		private Vector2 _saveSettingsMenuEntryPosition480pPL = new Vector2(236, 390);

		/// <summary>
		/// Display names indexed by _currentLanguage. UpdateLanguage casts the same index to
		/// LocalizationLanguages, and FixPositionsOfValues treats 0, 1 and 2 as these three, so the
		/// order must stay in step.
		/// </summary>
		static readonly string[] Languages =
		{
			"English",
			"Francais",
			"Polski"
		};

		/// <summary>
		/// Static, so the values are shared by all instances of the screen; the constructor reloads
		/// them from the configuration or from defaults each time.
		/// </summary>
		private static int _currentLanguage;
		private static bool _conserveBattery;

		private static int _soundLevel = 9;
		private static int _musicLevel = 8;
		private static int _currentQuality;
		private string[] _qualityStrings;
		/// <summary>
		/// Set when quality changes, or when battery saving is touched; it decides whether saving
		/// leads to the restart screen instead of the main menu.
		/// </summary>
		private bool _changeRequiresRestart;

		#endregion

		#region Initialization

		/// <summary>
		/// Constructor.
		/// </summary>
		public OptionsMenuScreen(ScreenManager screenManager): base(LocalizationHelper.GetText(LocalizationStrings.MenuOptions))
		{
            if (Settings.PhoneType == PhoneType.Android)
            {
                if (Settings.ResolutionKind == ResolutionKinds.r480p) {
                    // Android uses a fixed row start here that is not multiplied by _divY.
                    _startPosY = 150;
                } else if (Settings.ResolutionKind == ResolutionKinds.r720p) {
                    _startPosY = 220;

                }
            }

			this._screenManager = screenManager;

			// Assigned before the entries are built, because each MenuEntry is given
			// CurrentScreen.
			screenManager.CurrentScreen = Screens.Options;
			_qualityStrings = new[]
				{
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityVeryLow),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityLow),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityMedium),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityHigh),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityVeryHigh),
				};


			// Create our menu entries.
			_musicMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_languageMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_conserveBatteryMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_soundMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_qualityMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_defaultMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, LocalizationHelper.GetText(LocalizationStrings.MenuOptionsSetDefaultValues), true, FontColors.DarkRed);
			_saveMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, LocalizationHelper.GetText(LocalizationStrings.MenuOptionsSaveSettings), true, FontColors.DarkGreen);
			_backMenuEntry = new MenuEntry(this._screenManager.CurrentScreen, LocalizationHelper.GetText(LocalizationStrings.MenuBack), true, FontColors.DarkRed);
			_musicMenuValueEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_qualityMenuValueEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_soundMenuValueEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_languageMenuValueEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);
			_conserveBatteryMenuValueEntry = new MenuEntry(this._screenManager.CurrentScreen, string.Empty, true, FontColors.DarkRed);

			// Off phone, the setting rows cycle through Selected. On phone these handlers stay
			// detached, and the touch hit-testing in Update changes the values instead.
			if (!Settings.IsPhone)
			{
				_musicMenuEntry.Selected += MusicMenuEntrySelected;
				_languageMenuEntry.Selected += LanguageMenuEntrySelected;
				_conserveBatteryMenuEntry.Selected += ConserveBatteryMenuEntrySelected;
				_soundMenuEntry.Selected += SoundMenuEntrySelected;
				_qualityMenuEntry.Selected += qualityMenuEntry_Selected;
			}
			_defaultMenuEntry.Selected += defaultMenuEntry_Selected;
			_saveMenuEntry.Selected += saveMenuEntry_Selected;
			_backMenuEntry.Selected += OnCancel;

			// Add entries to the menu.
			if (Settings.IsPhone)
			{
				// The nulls keep rows 3 and 4 and their value slots empty. This puts default and
				// save on rows 5 and 6 and the value entries on rows 0 to 2, the same as in the
				// desktop order. They are dropped later by CleanNullMenuEntries.
				MenuEntries.Add(_qualityMenuEntry);
				MenuEntries.Add(_languageMenuEntry);
				MenuEntries.Add(_conserveBatteryMenuEntry);
				MenuEntries.Add(null);
				MenuEntries.Add(null);
				MenuEntries.Add(_defaultMenuEntry);
				MenuEntries.Add(_saveMenuEntry);
				MenuEntries.Add(_qualityMenuValueEntry);

				MenuEntries.Add(_languageMenuValueEntry);
				MenuEntries.Add(_conserveBatteryMenuValueEntry);
				MenuEntries.Add(null);
				MenuEntries.Add(null);
			}
			else
			{
				// Twelve entries: seven on the left side (five setting labels, then default and
				// save), followed by five values in the same order as the labels, so each value
				// shares its label's row.
				MenuEntries.Add(_qualityMenuEntry);
				MenuEntries.Add(_soundMenuEntry);
				MenuEntries.Add(_musicMenuEntry);
				MenuEntries.Add(_languageMenuEntry);
				MenuEntries.Add(_conserveBatteryMenuEntry);
				MenuEntries.Add(_defaultMenuEntry);
				MenuEntries.Add(_saveMenuEntry);
				MenuEntries.Add(_qualityMenuValueEntry);
				MenuEntries.Add(_soundMenuValueEntry);
				MenuEntries.Add(_musicMenuValueEntry);
				MenuEntries.Add(_languageMenuValueEntry);
				MenuEntries.Add(_conserveBatteryMenuValueEntry);
			}

            // With no saved configuration, the defaults handler fills the fields; it does not read
            // its null arguments.
            if (Settings.Instance.Configuration == null)
            {
                defaultMenuEntry_Selected(null, null);
            }
            else
            {

                SetMenuValuesFromConfiguration(Settings.Instance.Configuration);
            }

			SetMenuEntryText();

		        // i is the row within the current column. Entries 0-6 go to rows 0-6, with rows 5
		        // and 6 moved to the middle X. At i == 7 the row resets and X moves to the value
		        // column, where it toggles between 400 and 460 base. Traced on desktop: quality
		        // value at 400, sound and music values at 460, language value at 400, battery
		        // value at 460.
		        int i = 0;
            foreach (var me in MenuEntries)
            {       
                if(me!=null)
                {
                    // Null slots get no position but still advance i, which reserves their row.
                    me.ForcedPosition = new Vector2(_startPosX, 10 + _startPosY + (_lineHeight * i));
                }

                i++;
                
                if (i == 5 || i == 6)
                {
                    _startPosX = _startPosXMiddle;
                }
                else if (i == 7)
                {
                    i = 0;
                    _startPosX = _startPosXCol2;
                }
                else
                {

                    if (i == 0 || i == 1 || i == 2 || i == 4)
                    {
                        if (_startPosX == _startPosXCol2)
                        {
                            _startPosX = _startPosXCol2Middle;
                            // continue skips the i > 2 check, so the 460 column just chosen is
                            // kept for the next entry.
                            continue;
                        }
                    }
                    
                    if (i > 2)
                    {
                        if (_startPosX == _startPosXCol2Middle)
                        {
                            _startPosX = _startPosXCol2;
                        }
                    }
                }     
            }

            // Title offset is scaled horizontally only; 720p overrides Y with a fixed 60.
            MenuTitleChangePosition = new Vector2((-50 * _divX), 5);

            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                MenuTitleChangePosition.Y = 60;
            }

            // Index 5 is the default entry in both orders, because the nulls are still in the list
            // here.
            MenuEntries[5].ForcedPosition = new Vector2(207*_divX, 345*_divY);

            // Order matters. FixPositionsOfValues indexes the list without nulls and reads the Y
            // each entry got from the loop. SetTextPositions then sets the default and save
            // entries for the current language.
            CleanNullMenuEntries();
            FixPositionsOfValues();
            SetTextPositions();

		}

        private void SetTextPositions()
        {

            // Any other language leaves both entries where the layout put them.
            if (Settings.Language == LocalizationLanguages.English)
            {
                _defaultMenuEntry.ForcedPosition = SetPositionForResolution(_defaultMenuEntryPosition480pEN);
                _saveMenuEntry.ForcedPosition = SetPositionForResolution(_saveSettingsMenuEntryPosition480pEN);
            }
            else if (Settings.Language == LocalizationLanguages.French)
            {
                _defaultMenuEntry.ForcedPosition = SetPositionForResolution(_defaultMenuEntryPosition480pFR);
                _saveMenuEntry.ForcedPosition = SetPositionForResolution(_saveSettingsMenuEntryPosition480pFR);
            }
            else if (Settings.Language == LocalizationLanguages.Polish)
            {
                _defaultMenuEntry.ForcedPosition = SetPositionForResolution(_defaultMenuEntryPosition480pPL);
                _saveMenuEntry.ForcedPosition = SetPositionForResolution(_saveSettingsMenuEntryPosition480pPL);
            }

        }

        /// <summary>
        /// For example, (207, 348) at 1280x720 becomes (331.2, 522).
        /// </summary>
        private Vector2 SetPositionForResolution(Vector2 position)
        {
            return new Vector2(position.X*_divX, position.Y*_divY);
        }

		/// <summary>
		/// Copies the stored values into the static fields only; the caller refreshes the texts and
		/// positions.
		/// </summary>
		private void SetMenuValuesFromConfiguration(Configuration configuration)
		{
			_currentLanguage = configuration.Language;
			_musicLevel = configuration.MusicLevel;
			_currentQuality = configuration.QualityLevel;
			_soundLevel = configuration.SoundLevel;
			_conserveBattery = configuration.ConserveBattery;
		}

		#endregion

		private void saveMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{	
			// Launched is carried over from the live configuration, since BuildConfiguration
			// leaves it unset.
			Configuration configuration = BuildConfiguration();
			

			if (Settings.Instance.Configuration!= null)
				configuration.Launched = Settings.Instance.Configuration.Launched;

		    try
			{
				// If equal to the last save, nothing is written and the screen stays open; only
				// the font reload below still runs.
				if (_lastSavedConfiguration == null || (!_lastSavedConfiguration.Equals(configuration)))
				{
					PersistedBetweenLevels.Instance.FileManager.SaveConfiguration(configuration);

                    // On phone, the language was already applied on the frame it was touched.
                    if (!Settings.IsPhone)
                    {
					    _screenManager.UpdateLanguage();
                    }
					_lastSavedConfiguration = configuration;
					// The new object becomes the live configuration before this screen is removed.
					Settings.Instance.Configuration = configuration;
					ScreenManager.RemoveLastScreen();

					if (!this._changeRequiresRestart)
					{

						ScreenManager.CurrentScreen = Screens.MainMenu;
						if (ScreenManager.MainMenuScreen != null)
						{
							ScreenManager.MainMenuScreen.ResetInputAllowed();	
						}	
					}
					else
					{
						// A change that needs a restart shows a follow-up screen instead of
						// returning to the main menu.
						ScreenManager.AddScreen(new OptionsRestartMenuScreen(this.ScreenManager), e.PlayerIndex);
					}


				}
			}
            catch (Exception)
			{
			}

            // Runs on every save attempt, whether anything was written or the write threw.
            ScreenManager.ReloadFontsForLanguage();

		}

		/// <summary>
		/// Snapshot of the static fields; Launched keeps its default value.
		/// </summary>
		private Configuration BuildConfiguration()
		{
			return new Configuration
			{
				ConserveBattery = _conserveBattery,
				Language = _currentLanguage,
				MusicLevel = _musicLevel,
				SoundLevel = _soundLevel,
				QualityLevel = _currentQuality,
			};
		}

		private void defaultMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
            // Defaults are: both levels 10, the language from Settings, and battery saving off.
            // Quality starts at 0 and is recomputed from the device only on WindowsPhone_Pc and
            // Android.
            _musicLevel = 10;
		    _soundLevel = 10;
			_currentLanguage = (int)Settings.GetDefaultLanguage();
		    _conserveBattery = false;

			int qualityLevel = 0;

			if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
			{
				qualityLevel = (int)Settings.AssignQualityLevel(Settings.PhoneDeviceManufacturer, Settings.PhoneDeviceName);

			} else if (Settings.PhoneType == PhoneType.Android)
			{
				qualityLevel = (int)Settings.AssignAndroidQualityLevel();
			}
			// Compared with the quality before the reset. For example, current 3 and device level
			// 2 sets the restart flag; an equal value leaves the flag as it was.
			if(qualityLevel!=_currentQuality)
			{
				_changeRequiresRestart = true;
			}

		    _currentQuality = qualityLevel;
            SetMenuEntryText();
			// Value positions are adjusted only once the layout has placed the entries.
			if (_saveMenuEntry.ForcedPosition.HasValue)
				FixPositionsOfValues();
		}

		private void qualityMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
		{
			// Cycles 0 to 4, with 4 wrapping to 0; a negative quality steps to 0 as well, since
			// (-1 + 1) % 5 = 0.
			_currentQuality = (_currentQuality + 1)%(_qualityStrings.Length);
			_changeRequiresRestart = true;
			SetMenuEntryText();
			FixPositionsOfValues();
		}

		private void SetMenuEntryText()
		{

			MenuTitle = LocalizationHelper.GetText(LocalizationStrings.MenuOptions);
			// Rebuilt on every call, so the quality names follow the language that
			// LocalizationHelper gives at that moment.
			_qualityStrings = new[]
				{
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityVeryLow),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityLow),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityMedium),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityHigh),
					LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityVeryHigh)
				};


			_qualityMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQuality) + " ";
			// A negative quality is shown as the ultra-low text; other values index
			// _qualityStrings, 0 to 4.
			if (_currentQuality < 0)
			{
				_qualityMenuValueEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsQualityUltraLow);
			} else
			{
				_qualityMenuValueEntry.Text = _qualityStrings[_currentQuality];
			}
			_musicMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsMusic) + " ";
			_musicMenuValueEntry.Text = _musicLevel.ToString();
			_languageMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsLanguage) + " ";
			_languageMenuValueEntry.Text = Languages[_currentLanguage];
			_conserveBatteryMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsConserveBattery) + " ";
			_conserveBatteryMenuValueEntry.Text = _conserveBattery ? LocalizationHelper.GetText(LocalizationStrings.MenuOptionsOn) : LocalizationHelper.GetText(LocalizationStrings.MenuOptionsOff);

	

			_soundMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsSound) + " ";
			_soundMenuValueEntry.Text = _soundLevel.ToString();
			_defaultMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsSetDefaultValues);
			_backMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuBack);
			_saveMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsSaveSettings);
		}

	  
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Touch state is read once per frame.
            TouchCollection collection = TouchPanel.GetState();

            bool wasMusicLevelTouched = false;
            bool wasSoundLevelTouched = false;
            bool wasLanguageTouched = false;
            bool wasConversedBatteryTouched = false;
            bool qualityTouched = false;

            foreach (TouchLocation tl in collection)
            {
                // Only pressed or moved touches count, so lifting the finger leaves every flag
                // false for the next frame.
                if (tl.State == TouchLocationState.Pressed ||
                    tl.State == TouchLocationState.Moved)
                {
                    // ValidatePosition checks the raw X against the device width; the point is
                    // then mapped by TransformRealResolutionToFixed before being tested against
                    // each entry's hit bounds.
                    if (ValidatePosition(tl.Position.X, Settings.xDeviceRes))
                    {
                        Vector2 point = LibraryOthers.TransformRealResolutionToFixed(tl.Position);

                        wasMusicLevelTouched = GetMenuEntryHitBounds(_musicMenuEntry).Contains(point);
                        wasSoundLevelTouched = GetMenuEntryHitBounds(_soundMenuEntry).Contains(point);
                        wasLanguageTouched = GetMenuEntryHitBounds(_languageMenuEntry).Contains(point);
                        wasConversedBatteryTouched = GetMenuEntryHitBounds(_conserveBatteryMenuEntry).Contains(point);
                        qualityTouched = GetMenuEntryHitBounds(_qualityMenuEntry).Contains(point);
                   }
                }
            }

            // The Update* methods compare against the flags still on _screenManager from the
            // previous frame, so a held touch changes a value only once per press.
            UpdateMusicLevel(wasMusicLevelTouched);
            UpdateSoundLevel(wasSoundLevelTouched);
            UpdateLanguage(wasLanguageTouched);
            UpdateConserveBattery(wasConversedBatteryTouched);
            UpdateQualityLevel(qualityTouched);

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            
            // Written after base.Update, these become the previous-frame state for the next call;
            // they live on the manager, not on this screen.
            _screenManager.WasMusicLevelTouched = wasMusicLevelTouched; 
            _screenManager.WasSoundLevelTouched = wasSoundLevelTouched;
            _screenManager.WasLanguageTouched = wasLanguageTouched;
            _screenManager.WasConserveBatteryTouched = wasConversedBatteryTouched;
            _screenManager.WasQualityTouched = qualityTouched;
        }


        /// <summary>
        /// Advances quality once, on the first frame of a touch.
        /// </summary>
        private void UpdateQualityLevel(bool isQualityTouched)
        {
            if (isQualityTouched)
            {
                if (!_screenManager.WasQualityTouched)
                {
                    _currentQuality = (_currentQuality + 1) % (_qualityStrings.Length);
                    _changeRequiresRestart = true;
                    SetMenuEntryText();
                }
            }

        }

        /// <summary>
        /// Flips battery saving and marks a restart, on the first frame of a touch only.
        /// </summary>
        private void UpdateConserveBattery(bool isConserveBatteryTouched)
        {

            if (isConserveBatteryTouched)
            {
                if (!_screenManager.WasConserveBatteryTouched)
                {
                    _conserveBattery = !_conserveBattery;
                    _changeRequiresRestart = true;
                    SetMenuEntryText();
                }
            }

        }

        private void UpdateLanguage(bool isLanguageTouched)
        {
            if (isLanguageTouched)
            {
                if (!_screenManager.WasLanguageTouched)
                {
                    // Next language, wrapping from 2 to 0. Settings.Language is set at once, then
                    // the texts, the manager's language and the default and save positions are
                    // refreshed.
                    _currentLanguage = (_currentLanguage + 1)%Languages.Length;
                    Settings.Language = (LocalizationLanguages)_currentLanguage;
                    SetMenuEntryText();
                    _screenManager.UpdateLanguage();
                    SetTextPositions();
                    
                }
            }
        }

        private void UpdateSoundLevel(bool isSoundTouched)
        {
            if (isSoundTouched)
            {
                if (!_screenManager.WasSoundLevelTouched)
                {
                    // Range 0 to 10; 10 wraps to 0.
                    _soundLevel++;

                    if (_soundLevel > 10)
                    {
                        _soundLevel = 0;
                    }

                    SetMenuEntryText();
                }
            }
        }

		/// <summary>
		/// Selected counterpart of UpdateMusicLevel, with the same wrap from 10 to 0.
		/// </summary>
		void MusicMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			_musicLevel++;

			if (_musicLevel > 10)
			{
				_musicLevel = 0;
			}

			SetMenuEntryText();

		}

		private void UpdateMusicLevel(bool isMusicTouched)
		{
            if (isMusicTouched)
            {
                if (!_screenManager.WasMusicLevelTouched)
                {
                    _musicLevel++;

                    if (_musicLevel > 10)
                    {
                        _musicLevel = 0;
                    }

                    SetMenuEntryText();
                }
            }

		}

		/// <summary>
		/// Sets only the X of the language, quality and battery value entries, keeping the Y from
		/// the layout loop, so every one needs a ForcedPosition first. Indices 10, 7 and 11 on
		/// desktop, and 6, 5 and 7 on phone, match the entry order with nulls left out.
		/// </summary>
		private void FixPositionsOfValues()
		{
			int entryNumber = 10;
			if (Settings.IsPhone)
			{
				entryNumber = 6;
			}

			if (_currentLanguage == 0)
			{
				// For example, French at _divX 1: 460 - 50 = 410.
				MenuEntries[entryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (40*_divX), MenuEntries[entryNumber].ForcedPosition.Value.Y);
			} else if (_currentLanguage == 1)
			{
				MenuEntries[entryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (50*_divX), MenuEntries[entryNumber].ForcedPosition.Value.Y);
			} else if (_currentLanguage == 2)
			{
				MenuEntries[entryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (35*_divX), MenuEntries[entryNumber].ForcedPosition.Value.Y);
			}

			int qualityEntryNumber = 7;
			if (Settings.IsPhone)
			{
				qualityEntryNumber = 5;
			}

			// Per-level offset; at _divX 1, Medium (2) sits at 460 - 42 = 418. A negative quality
			// matches no branch and keeps its previous X.
			if (_currentQuality == 0)
			{
				MenuEntries[qualityEntryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (65*_divX), MenuEntries[qualityEntryNumber].ForcedPosition.Value.Y);
			} else if (_currentQuality == 1)
			{
				MenuEntries[qualityEntryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (15*_divX), MenuEntries[qualityEntryNumber].ForcedPosition.Value.Y);
			} else if (_currentQuality == 2)
			{
				MenuEntries[qualityEntryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (42*_divX), MenuEntries[qualityEntryNumber].ForcedPosition.Value.Y);
			} else if (_currentQuality == 3)
			{
				MenuEntries[qualityEntryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (18*_divX), MenuEntries[qualityEntryNumber].ForcedPosition.Value.Y);
			} else if (_currentQuality == 4)
			{
				MenuEntries[qualityEntryNumber].ForcedPosition = new Vector2(_startPosXCol2Middle - (65*_divX), MenuEntries[qualityEntryNumber].ForcedPosition.Value.Y);
			}

			int batteryEntryNumber = 11;
			if (Settings.IsPhone)
			{
				batteryEntryNumber = 7;
			}
			// At base scale the value sits at 450 when off and 455 when on.
			MenuEntries[batteryEntryNumber].ForcedPosition = !_conserveBattery
				? new Vector2(_startPosXCol2Middle - (10*_divX), MenuEntries[batteryEntryNumber].ForcedPosition.Value.Y)
				: new Vector2(_startPosXCol2Middle - (5*_divX), MenuEntries[batteryEntryNumber].ForcedPosition.Value.Y);
		}

		/// <summary>
		/// Cycles the language index, texts and positions; Settings.Language is not assigned here,
		/// unlike the touch path.
		/// </summary>
		void LanguageMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			_currentLanguage = (_currentLanguage + 1) % Languages.Length;
			SetMenuEntryText();
			FixPositionsOfValues();
		}

		/// <summary>
		/// Flips battery saving, then refreshes the text and value positions.
		/// </summary>
		void ConserveBatteryMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			_conserveBattery = !_conserveBattery;
			SetMenuEntryText();
			FixPositionsOfValues();
		}
		/// <summary>
		/// Selected counterpart of UpdateSoundLevel, with the same wrap from 10 to 0.
		/// </summary>
		void SoundMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			_soundLevel++;

			if (_soundLevel > 10)
			{
				_soundLevel = 0;
			}

			SetMenuEntryText();

		}


		#region Handle Input

		/// <summary>
		/// Base menu input is handled first, then ProcessSpeakerFacebookInstagram with both flags
		/// true.
		/// </summary>
		public override void HandleInput(InputState input)
		{
			base.HandleInput(input);
			ProcessSpeakerFacebookInstagram(input, true, true);
		}

		#endregion	
	}
}
