/*
 * Shows a promotional message built from an XML string. Its "text" child becomes one non-active
 * dark red menu line per newline, and its "link" child is kept as the site to open. Lines are
 * stacked at fixed steps from a resolution-specific start, followed by a green Continue entry.
 * Choosing a text line closes the screen and opens the link; choosing Continue closes it and
 * resets main-menu input. Both paths set the manager's current screen back to MainMenu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using MideRo.Screens.Manager;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Localization;
using System.Xml.Linq;

namespace MideRo.Screens
{
    internal class PromotionalScreen : MenuScreen
    {
        #region Private fields

        private ScreenManager _screenManager;

        private Vector2 _continueMenuPosition480p = new Vector2(308, 358);

        private Vector2 _continueMenuPosition720p = new Vector2(480, 580);

        private Vector2 _firstPromoLine480p = new Vector2(122, 161);

        private Vector2 _firstPromoLine720p = new Vector2(156, 245);

        private int _ySizeChange480p = 32;

        private int _ySizeChange720p = 43;

        private List<string> _promoTextSplit;

        private string _link;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public PromotionalScreen(ScreenManager screenManager, string promoText)
            : base(LocalizationHelper.GetText(LocalizationStrings.MenuInfoImportant))
        {
            screenManager.CurrentScreen = Screens.Promotional;
            _screenManager = screenManager;
            string text = string.Empty;
            XElement xelement1 = null;
            // Malformed XML is swallowed: xelement1 stays null, the loop below sees no nodes, and
            // the screen is left with empty text and no link.
            try
            {
                xelement1 = XElement.Parse(promoText);
            }
            catch (System.Xml.XmlException)
            {
            }

            // Only direct children of the root are read. If a name repeats, the last one wins.
            foreach (XElement element1 in xelement1 != null ? xelement1.Nodes() : Enumerable.Empty<XNode>())
            {
                if (element1.Name == "link")
                {
                    _link = element1.Value;
                }
                else if (element1.Name == "text")
                {
                    text = element1.Value;
                }
            }

            // The trimmed text is split on newlines. Empty text still yields one empty line, so at
            // least one entry is created.
            _promoTextSplit = text.Trim().Split(new string[] { "\n" }, StringSplitOptions.None).ToList();
            
            int row = 0;
            foreach (string promoText2 in _promoTextSplit)
            {
                string promoChanged = promoText2.Trim();
                MenuEntry entry = new MenuEntry(screenManager.CurrentScreen, promoChanged, false, FontColors.DarkRed);
                if (Settings.ResolutionKind ==  ResolutionKinds.r480p)
                {
                    // Rows step down by a fixed pitch. At 480p, row 2 lands at y = 161 + 2*32 =
                    // 225; at 720p it lands at 245 + 2*43 = 331. Other resolutions leave the
                    // position unset.
                    entry.ForcedPosition = new Vector2(_firstPromoLine480p.X, _firstPromoLine480p.Y + row * _ySizeChange480p);
                }
                else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    entry.ForcedPosition = new Vector2(_firstPromoLine720p.X, _firstPromoLine720p.Y + row * _ySizeChange720p);
                }

                // Every text line shares this handler, so any of them opens the single stored
                // link.
                entry.Selected += PromoTextClicked;

                MenuEntries.Add(entry);
                row++;
            }

            // The Continue label is a literal rather than a localized string, and the title offset
            // is changed only at 720p.
            MenuEntry menuEntry = new MenuEntry(screenManager.CurrentScreen, "Continue", true, FontColors.DarkGreen);
            if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                menuEntry.ForcedPosition = _continueMenuPosition480p;
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                menuEntry.ForcedPosition = _continueMenuPosition720p;
                MenuTitleChangePosition.Y = 45;
            }

            menuEntry.Selected += ContinueMenuEntrySelected;
            MenuEntries.Add(menuEntry);
        }

        /// <summary>
        /// Method selects "continue" MenuEntry.
        /// </summary>
        /// <param name="sender">Object which fires the event.</param>
        /// <param name="e">Reference to the player.</param>
        void ContinueMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Removes this screen, which is the last one added, then restores MainMenu and
            // re-enables its input if the main menu exists.
            ScreenManager.RemoveLastScreen();
            ScreenManager.CurrentScreen = Screens.MainMenu;
            if (ScreenManager.MainMenuScreen != null)
            {
                ScreenManager.MainMenuScreen.ResetInputAllowed();
            }
        }

        /// <summary>
        /// Method opens site by link.
        /// </summary>
        /// <param name="sender">Object which fires the event.</param>
        /// <param name="e">Reference to the player.</param>
        private void PromoTextClicked(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.RemoveLastScreen();
            ScreenManager.CurrentScreen = Screens.MainMenu;
            // The screen is closed before the site is opened. _link holds the last link element's
            // value, or null if there was none.
            PhoneHelpersLibrary.Instance.OpenSite(_link);
        }

        /// <summary>
        /// Method handles input.
        /// </summary>
        /// <param name="input">Instance of input.</param>
        public override void HandleInput(InputState input)
        {
            // Base menu handling runs first, then the shared speaker and social handler with both
            // flags true.
            base.HandleInput(input);
            ProcessSpeakerFacebookInstagram(input, true, true);
        }

        #endregion
    }
}
