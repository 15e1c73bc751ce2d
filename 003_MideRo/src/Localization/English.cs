/*
 * Holds only the keys for every localized text, and the list of supported languages. No translated
 * text appears here. Keys are grouped by prefix: Menu for menus, Intro, Cutscene and Outro for
 * dialogue, Loading for loading-screen hints, Info for autorun notes and HighScore for results.
 * Every value is implicit and sequential, so inserting a key mid-list renumbers every key after
 * it. Anything that stores keys as integers would then point at different text.
 */
namespace MideRo.Localization
{
    public enum LocalizationStrings
    {
        MenuNewGame,
        MenuContinueGame,
        MenuChooseLevel,
        MenuAchievements,
        MenuOptions,
        MenuCredits,
        MenuExit,

        MenuPressAnyKey,
        MenuTapTheScreen,

        MenuInfoImportant,

        MenuCreditsContent,

        /// <summary>
        /// The option labels come first, followed by the values they can show: on and off, then six
        /// quality levels.
        /// </summary>
        MenuOptionsQuality,
        MenuOptionsMusic,
        MenuOptionsLanguage,
        MenuOptionsConserveBattery,
        MenuOptionsSound,

        MenuOptionsOn,
        MenuOptionsOff,

        MenuOptionsQualityUltraLow,
        MenuOptionsQualityVeryLow,
        MenuOptionsQualityLow,
        MenuOptionsQualityMedium,
        MenuOptionsQualityHigh,
        MenuOptionsQualityVeryHigh,

        MenuOptionsSetDefaultValues,
        MenuOptionsSaveSettings,

        /// <summary>
        /// The restart notice is split across a heading and three numbered line keys, one per line.
        /// </summary>
        MenuOptionsAttention,
        MenuOptionsRestartLine1,
        MenuOptionsRestartLine2,
        MenuOptionsRestartLine3,

        MenuWarningSave1,
        MenuWarningSave2,

        MenuContinue,
        MenuBack,

        MenuExitSure,
        MenuYes,
        MenuNo,

        MenuHighScoreLevel,
        MenuHighScoreTopPoints,
        MenuHighScoreTopTime,

        MenuChooseLevelPlayLevel,

        MenuPause,
        MenuPauseQuit,
        MenuPauseResumeGame,
        MenuPauseQuitGame,

        MenuNameValidation,
        MenuGameOver,
        MenuGameOverQuit,

        /// <summary>
        /// Notifications are split into numbered keys, one per line of text.
        /// </summary>
        MenuNotifyNoInternet1,
        MenuNotifyNoInternet2,

        MenuNotifyAchievement1,
        MenuNotifyAchievement2,
        MenuNotifyAchievement3,
        MenuNotifyAchievement4,

        MenuNotifyFacebook1,
        MenuNotifyFacebook2,
        MenuNotifyFacebook3,
        MenuNotifyFacebook4,

        MenuLoading,

        /// <summary>
        /// Dialogue keys follow the pattern Scene, Speaker, Block, Line. For example, IntroLanrevoA3
        /// is the third line of Lanrevo's first block in the intro.
        /// </summary>
        IntroLanrevoA1,
        IntroLanrevoA2,
        IntroLanrevoA3,
        IntroLanrevoA4,
        IntroLanrevoA5,

        /// <summary>
        /// Dialogue blocks alternate between speakers in running order. IntroBossA follows
        /// IntroLanrevoA, and the B blocks start the next exchange.
        /// </summary>
        IntroBossA1,
        IntroBossA2,
        IntroBossA3,
        IntroBossA4,

        IntroLanrevoB1,
        IntroLanrevoB2,

        IntroBossB1,
        IntroBossB2,
        IntroBossB3,
        IntroBossB4,
        IntroBossB5,

        IntroFatherA1,
        IntroFatherA2,
        IntroFatherA3,

        IntroLanrevoC1,
        IntroLanrevoC2,

        IntroFatherB1,
        IntroFatherB2,
        IntroFatherB3,
        IntroFatherB4,
        IntroFatherB5,

        IntroLanrevoD1,
        IntroLanrevoD2,

        IntroFatherC1,

        IntroLanrevoE1,

        /// <summary>
        /// Cutscene keys put the cutscene number before the speaker and otherwise follow the intro
        /// pattern.
        /// </summary>
        Cutscene1LanrevoA1,
        Cutscene1LanrevoA2,
        Cutscene1LanrevoA3,

        Cutscene2LanrevoA1,
        Cutscene2LanrevoA2,
        Cutscene2LanrevoA3,

        Cutscene2BossA1,

        Cutscene2LanrevoB1,

        Cutscene3BossA1,
        Cutscene3BossA2,

        /// <summary>
        /// Each loading hint is a First and Second pair, except the interface hints, which name one
        /// control each, and LoadingLanguageFirst, which stands alone.
        /// </summary>
        LoadingInvincibleFirst,
        LoadingInvincibleSecond,

        LoadingDiamondsFirst,
        LoadingDiamondsSecond,

        LoadingCheckPointFirst,
        LoadingCheckPointSecond,

        LoadingLifebarsFirst,
        LoadingLifebarsSecond,

        LoadingShieldFirst,
        LoadingShieldSecond,

        LoadingInterfaceMenu,
        LoadingInterfaceMove,
        LoadingInterfaceStatus,
        LoadingInterfaceAttack,
        LoadingInterfaceJump,

        LoadingQualityFirst,
        LoadingQualitySecond,

        LoadingLanguageFirst,

        OutroBossA1,
        OutroBossA2,

        OutroLanrevoA1,

        OutroLanrevoB1,
        OutroLanrevoB2,

        OutroFatherA1,
        OutroFatherA2,

        OutroLanrevoC1,
        OutroLanrevoC2,

        OutroFatherB1,
        OutroFatherB2,

        OutroLanrevoD1,

        OutroBossB1,
        OutroBossB2,

        /// <summary>
        /// Autorun info keys, two naming the speed and jump options and two as message lines.
        /// </summary>
        InfoAutorunSpeed,
        InfoAutorunJump,
        InfoAutorunFirstLine,
        InfoAutorunSecondLine,

        /// <summary>
        /// High score keys: three result labels, then the continue, completed and best-results
        /// captions.
        /// </summary>
        HighScoreDiamonds,
        HighScoreTime,
        HighScorePoints,

        HighScoreContinue,
        HighScoreLevelCompleted,
        HighScoreBestResults,
    }

    /// <summary>
    /// The three supported languages, with implicit values: English 0, French 1, Polish 2.
    /// </summary>
    public enum LocalizationLanguages
    {
        English,
        French,
        Polish
    }
}
