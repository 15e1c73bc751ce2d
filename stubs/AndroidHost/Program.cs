// Plays Android's part: creates the game's launcher activity and calls its lifecycle in Android's order. The phone's
// touch screen is the mouse. Arguments: the screen's width and height in pixels (1280 720 when left out).
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Views;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

internal static class Program
{
    private static void Main(string[] args)
    {
        if (args.Length == 2)
        {
            Display.Width = int.Parse(args[0]);
            Display.Height = int.Parse(args[1]);
        }

        var launcher = Assembly.Load("MideRo").GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        var activity = (AndroidGameActivity)System.Activator.CreateInstance(launcher);

        // OnCreate runs the game, and DesktopGL's Run() returns only when the window closes: the activity is
        // started, resumed and given the focus from the game's first update, after OnCreate's own work. The touch
        // panel exists once the game's window does.
        activity.GameLoopStarted += (sender, e) =>
        {
            TouchPanel.EnableMouseTouchPoint = true;
            activity.Game.Components.Add(new MouseTouch(activity.Game));
            activity.OnStart();
            activity.OnResume();
            activity.OnWindowFocusChanged(true);
        };
        activity.OnCreate(null);
        activity.OnStop();
    }
}

/// <summary>
/// DesktopGL's window turns no mouse events into touches, so the left button is fed to the touch panel as one finger,
/// through the touch panel's own (internal) event entry.
/// </summary>
internal class MouseTouch : GameComponent
{
    private static readonly FieldInfo TouchPanelStateField = typeof(GameWindow).GetField("TouchPanelState", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo AddEvent = typeof(TouchPanelState).GetMethod("AddEvent", BindingFlags.NonPublic | BindingFlags.Instance,
        new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2), typeof(bool) });

    private bool _wasPressed;

    public MouseTouch(Game game) : base(game)
    {
    }

    public override void Update(GameTime gameTime)
    {
        var mouse = Mouse.GetState();
        bool pressed = mouse.LeftButton == ButtonState.Pressed;
        if (pressed || _wasPressed)
        {
            var state = !pressed ? TouchLocationState.Released : _wasPressed ? TouchLocationState.Moved : TouchLocationState.Pressed;
            AddEvent.Invoke(TouchPanelStateField.GetValue(Game.Window), new object[] { 0, state, new Vector2(mouse.X, mouse.Y), true });
        }
        _wasPressed = pressed;
    }
}
