/*
 * Lists eight loading screen kinds with fixed values 0 to 7, one per topic.
 */
namespace MideRo.Screens.LoadingScreen
{
    public enum LoadingScreens
    {
        Controls = 0,
        InvincibleEnemies = 1,
        Diamonds = 2,
        CheckPoint = 3,
        Lifebars = 4,
        Shield = 5,
        Quality = 6,
        Language = 7
    }
}
