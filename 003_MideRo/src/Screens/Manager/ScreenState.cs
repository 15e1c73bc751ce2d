/*
 * Lifecycle states of a screen: entering, active, leaving and hidden.
 */
namespace MideRo.Screens.Manager
{
    public enum ScreenState
    {
        TransitionOn,
        Active,
        TransitionOff,
        Hidden,
    }
}
