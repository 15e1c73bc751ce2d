/*
 * Identifies each screen in the game by name, with implicit values counting from 0.
 */
namespace MideRo.Screens
{
    public enum Screens
    {
        StartScreen,
        MainMenu,
        Game,
        HighScoresConfirmation,
        PauseScreen,
        ChooseLevelBoth,
        ChooseLevelLeft,
        ChooseLevelRight,
        ChooseLevelSingle,
        Options,
        OptionsRestart,
        StartNewGameScreen,
        GameOverScreen,
        WarningProfileExists,
        Credits,
        Promotional,
        WarningExit,
        /// <summary>
        /// None is the last member, so its value is 17.
        /// </summary>
        None
    }
}
