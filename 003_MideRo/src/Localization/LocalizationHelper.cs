/*
 * Returns the text for a localization key in the language chosen in Settings, building the shared
 * dictionaries on first use.
 */
using MideRo.Logics;

namespace MideRo.Localization
{
    public static class LocalizationHelper
    {
        public static string GetText(LocalizationStrings loc)
        {
            // Only the English dictionary is checked as the sign that all the dictionaries have
            // been filled.
            if (PersistedBetweenLevels.Instance.EnglishLocalization == null)
            {
                Others.LibraryOthers.FillLocalizationDictionaries();
            }
            switch (Settings.Language)
            {
                case LocalizationLanguages.English:
                    return PersistedBetweenLevels.Instance.EnglishLocalization[loc];
                case LocalizationLanguages.Polish:
                    return PersistedBetweenLevels.Instance.PolishLocalization[loc];
                case LocalizationLanguages.French:
                    return PersistedBetweenLevels.Instance.FrenchLocalization[loc];
                // Any other language falls back to English.
                default:
                    return PersistedBetweenLevels.Instance.EnglishLocalization[loc];
            }
        }
    }
}
