/*
 * Picks a loading-screen image and its localized tip lines to show while a level loads. The first
 * call finds the repository empty, loads the eight textures through the screen manager's
 * ContentManager and returns the first entry with no tip text. Later calls pick a random entry
 * that differs from the previous pick and build its tip lines through AssignTips. The repository
 * and the last picked index persist across calls on the same instance, so the textures are loaded
 * only once per instance.
 */
using MideRo.Localization;
using MideRo.Screens.LoadingScreen;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MideRo.Screens.Manager
{
    public class LoadingTipScreens
    {
        /// <summary>
        /// Taken from the screen manager, so the textures share that manager's content lifetime.
        /// </summary>
        private readonly ContentManager _content;
        /// <summary>
        /// Entries are chosen by position through ElementAt, so the order of this dictionary
        /// decides which texture each index gives.
        /// </summary>
        private Dictionary<LoadingScreens, Texture2D> _loadingScreensRepository;
        /// <summary>
        /// Starts at -1 so no first random pick can match it.
        /// </summary>
        private int _lastLoadingScreenTip = -1;

        public LoadingTipScreens(ScreenManager screenManager)
        {
            _content = screenManager.Content;
            _loadingScreensRepository = new Dictionary<LoadingScreens, Texture2D>();
        }

        public LoadingScreenMetadata GetLoadingScreen()
        {
            if (_loadingScreensRepository.Any())
            {
                Random rnd = new Random();
                int loadingScreenTip = -1;
                do
                {
                    // Random.Next excludes its upper bound and the lower bound is 1, so index 0 is
                    // never picked here; with eight entries the pick is between 1 and 7 and is
                    // redrawn until it differs from the last one.
                    loadingScreenTip = rnd.Next(1, _loadingScreensRepository.Count);
                }
                while (loadingScreenTip == _lastLoadingScreenTip);
                _lastLoadingScreenTip = loadingScreenTip;
                // ElementAt walks the dictionary's enumeration up to the chosen index.
                KeyValuePair<LoadingScreens, Texture2D> element = _loadingScreensRepository.ElementAt(loadingScreenTip);
                List<string> linesOfText = AssignTips(element);

                return new LoadingScreenMetadata
                {
                    LinesOfText = linesOfText,
                    LoadingScreenTexture = element.Value,
                    Screen = element.Key
                };
            }

            // The textures are always loaded in their 720p form, whatever resolution is in use.
            string resolutionExtension = "720p";
            Dictionary<LoadingScreens, string> loadingScreens = new Dictionary<LoadingScreens, string>()
            {
                { LoadingScreens.Controls, "Menu\\Loading\\01_controls_" + resolutionExtension},
                { LoadingScreens.InvincibleEnemies, "Menu\\Loading\\02_invincibleEnemies_" + resolutionExtension},
                { LoadingScreens.Diamonds, "Menu\\Loading\\03_diamonds_" + resolutionExtension},
                { LoadingScreens.CheckPoint, "Menu\\Loading\\04_checkpoint_" + resolutionExtension},
                { LoadingScreens.Lifebars, "Menu\\Loading\\05_lifebars_" + resolutionExtension},
                { LoadingScreens.Shield, "Menu\\Loading\\06_shield_" + resolutionExtension},
                { LoadingScreens.Quality, "Menu\\Loading\\07_quality_" + resolutionExtension},
                { LoadingScreens.Language, "Menu\\Loading\\08_language_" + resolutionExtension},
            };

            // Add throws on a duplicate key; this loop runs only while the repository is empty, so
            // each key is added once.
            foreach (KeyValuePair<LoadingScreens, string> element in loadingScreens)
            {
                _loadingScreensRepository.Add(element.Key, _content.Load<Texture2D>(element.Value));
            }

            // The first call shows the first loaded entry and has no tip lines to go with it.
            return new LoadingScreenMetadata
            {
                LinesOfText = null,
                LoadingScreenTexture = _loadingScreensRepository.First().Value,
                Screen = _loadingScreensRepository.First().Key
            };
        }

        /// <summary>
        /// Maps an entry's key to its tip lines, looking the text up at call time so it follows the
        /// current language. Controls and any key not listed give null; every other listed key
        /// gives two lines.
        /// </summary>
        private List<string> AssignTips(KeyValuePair<LoadingScreens, Texture2D> element)
        {
            if (element.Key == LoadingScreens.Controls)
            {
                return null;
            }

            if (element.Key == LoadingScreens.InvincibleEnemies)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingInvincibleFirst));
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingInvincibleSecond));
                return result;
            }

            if (element.Key == LoadingScreens.Diamonds)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingDiamondsFirst));
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingDiamondsSecond));
                return result;
            }

            if (element.Key == LoadingScreens.CheckPoint)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingCheckPointFirst));
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingCheckPointSecond));
                return result;
            }

            if (element.Key == LoadingScreens.Lifebars)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingLifebarsFirst));
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingLifebarsSecond));
                return result;
            }

            if (element.Key == LoadingScreens.Shield)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingShieldFirst));
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingShieldSecond));
                return result;
            }

            if (element.Key == LoadingScreens.Quality)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingQualityFirst));
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingQualitySecond));
                return result;
            }

            if (element.Key == LoadingScreens.Language)
            {
                List<string> result = new List<string>();
                result.Add(LocalizationHelper.GetText(LocalizationStrings.LoadingLanguageFirst));
                // An empty second line keeps this list at two entries like the others.
                result.Add(string.Empty);
                return result;
            }
            return null;
        }
    }
}
