using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MideRo.Screens.Manager;
using MideRo.World;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Logics;

namespace MideRo.Screens
{
	/// <summary>
	/// One line of text in a menu; it may carry a level path and metadata for level choice screens.
	/// </summary>
	public class MenuEntry
	{
		#region Fields and properties

		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}
		/// <summary>
		/// Screen this entry belongs to; GetScale uses it to choose the 720p text scale.
		/// </summary>
		private Screens _currentScreen;
		private string _text;
		private float _selectionFade;
		private Vector2 _position;
		private string _levelPath;

		private LevelMetadata _levelMetadata;
		/// <summary>
		/// When set, this color is always used and the selection and active colors are skipped.
		/// </summary>
		private Color? _forcedColor = null;
		/// <summary>
		/// When set, SetAutomaticPositionX leaves the position alone.
		/// </summary>
		public Vector2? ForcedPosition { get; set; }

		public Vector2 Position
		{
			get { return _position; }
			set { _position = value; }
		}

		public string LevelPath
		{
			get { return _levelPath; }
		}

		public bool IsActive { get; set; }

		/// <summary>
		/// Event raised when the menu entry is selected.
		/// </summary>
		public event EventHandler<PlayerIndexEventArgs> Selected;


		/// <summary>
		/// Method for raising the Selected event.
		/// </summary>
		protected internal virtual void OnSelectEntry(PlayerIndex playerIndex)
		{
			if (Selected != null)
				Selected(this, new PlayerIndexEventArgs(playerIndex));
		}

		#endregion
		public LevelMetadata LevelMetadata { get { return _levelMetadata; } }

		public bool WholeRow = true;

		#region Initialization


		public MenuEntry(Screens currentScreen,String text, bool isActive)
		{
			_currentScreen = currentScreen;
			_text = text;
			IsActive = isActive;
		}

		public MenuEntry(Screens currentScreen,string text, bool isActive, Color color)
		{
			_currentScreen = currentScreen;
			_text = text;
			IsActive = isActive;
			_forcedColor = color;
		}

		public MenuEntry(Screens currentScreen, string text, string levelPath)
		{
			_currentScreen = currentScreen;
			_text = text;
			_levelPath = levelPath;
			IsActive = true;
		}

		public MenuEntry(Screens currentScreen, string text, string levelPath, LevelMetadata levelMetadata)
		{
			_currentScreen = currentScreen;
			_text = text;
			_levelPath = levelPath;
			IsActive = true;
			_levelMetadata = levelMetadata;
		}

		#endregion

		public virtual void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
		{
			// Phones have no focus highlight, so entries are always drawn as not selected.
			if (Settings.IsPhone)
				isSelected = false;
			// When the menu selection changes, entries gradually fade between
			// their selected and deselected appearance, rather than instantly
			// popping to the new state.
			float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;

			if (isSelected)
				_selectionFade = Math.Min(_selectionFade + fadeSpeed, 1);
			else
				_selectionFade = Math.Max(_selectionFade - fadeSpeed, 0);
		}

		public virtual void Draw(MenuScreen screen, bool isSelected,
														 GameTime gameTime)
		{
			if (Settings.IsPhone)
				isSelected = false;

			Color color;
			if (_forcedColor != null)
				color = _forcedColor.Value;
			else if (screen.ScreenManager.CurrentScreen == Screens.PauseScreen ||
				screen.ScreenManager.CurrentScreen == Screens.HighScoresConfirmation)
			{
				// Inactive entries are grey; active ones get the screen's own pair of colors.
				color = isSelected ? FontColors.DarkGray : FontColors.Gray;
				if (IsActive)
					color = isSelected ? FontColors.DarkGreen : FontColors.DarkRed;
			}
			else
			{
				color = isSelected ? FontColors.DarkGray : FontColors.Gray;
				if (IsActive)
					color = isSelected ? FontColors.Yellow : FontColors.White;
			}

			float scale = GetScale();

			// Modify the alpha to fade text out during transitions.
			color *= screen.TransitionAlpha;

			// Draw text, centered on the middle of each line.
			ScreenManager screenManager = screen.ScreenManager;
			SpriteBatch spriteBatch = screenManager.SpriteBatch;
			SpriteFont font = screenManager.Font;
			// Origin at half the line height centers the text on Position vertically.
			Vector2 origin = new Vector2(0, font.LineSpacing / 2);

			spriteBatch.DrawString(font, Text, Position,color, 0,origin, scale,SpriteEffects.None, 0);
		}

		private float GetScale()
		{
			// Grows by up to 5% as _selectionFade goes from 0 to 1; at 720p a main menu entry
			// fully selected scales to 1.05 * 1.4 = 1.47.
			float scale1 = 1 + 0.05f * _selectionFade;
			if (Settings.ResolutionKind == ResolutionKinds.r720p)
			{
				switch (_currentScreen)
				{
					case Screens.StartScreen:
					case Screens.MainMenu:
					case Screens.HighScoresConfirmation:
					case Screens.ChooseLevelBoth:
					case Screens.ChooseLevelLeft:
					case Screens.ChooseLevelRight:
					case Screens.ChooseLevelSingle:
					case Screens.Options:
					case Screens.OptionsRestart:
					case Screens.Promotional:
						scale1 =scale1* 1.4f;
						break;
					case Screens.WarningProfileExists:
					case Screens.WarningExit:
						scale1 = scale1 * 1.2f;
						break;
					case Screens.PauseScreen:
						scale1 =scale1* 1.75f;
						break;
				}
			}
			return scale1;
		}

		/// <summary>
		/// Queries how much space this menu entry requires.
		/// </summary>
		public virtual int GetHeight(MenuScreen screen)
		{
			return (int)(screen.ScreenManager.Font.LineSpacing * GetScale());
		}

		/// <summary>
		/// Queries how wide the entry is, used for centering on the screen.
		/// </summary>
		public virtual int GetWidth(MenuScreen screen)
		{
			return (int)(screen.ScreenManager.Font.MeasureString(Text).X * GetScale());
		}

		public void SetAutomaticPositionX(MenuScreen screen)
		{
			if (ForcedPosition == null)
			{
				int width = GetWidth(screen);
				// Position X is the middle of the screen minus half the width, so the text is centered;
				// Y stays as it was.
				Position = new Vector2(Settings.xRes / 2 - width / 2, Position.Y);

			}
		}
	}
}
