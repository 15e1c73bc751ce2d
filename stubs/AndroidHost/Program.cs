// Plays Android's part: creates the game's launcher activity and calls its lifecycle in Android's order. The phone's
// touch screen is the mouse, its Back key is Backspace. Arguments: the screen's width and height in pixels (1280 720
// when left out).
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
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
            activity.Game.Components.Add(new BackKey(activity.Game));
            activity.OnStart();
            activity.OnResume();
            activity.OnWindowFocusChanged(true);
        };
        activity.OnCreate(null);
        activity.OnStop();
    }
}

/// <summary>
/// DesktopGL's window turns no mouse events into touches, so the left button is fed to the touch panel, through its own
/// (internal) event entry, as a finger that is pressed, moved and released with the button: the stick, the buttons in
/// play and Options' values react at once, and menu entries fire when it is lifted. The menu icons act only on a
/// phone's quick tap, pressed and released in one frame, so a click (let go within ClickLimit, not moved past
/// MoveLimit pixels) also lands as such a tap, by a second finger, one frame before the first is lifted: a menu entry
/// still fires once. It runs before the screen manager, so the game reads each event in the frame it is sent.
/// </summary>
internal class MouseTouch : GameComponent
{
    private static readonly FieldInfo TouchPanelStateField = typeof(GameWindow).GetField("TouchPanelState", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo AddEvent = typeof(TouchPanelState).GetMethod("AddEvent", BindingFlags.NonPublic | BindingFlags.Instance,
        new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2), typeof(bool) });

    private static readonly TimeSpan ClickLimit = TimeSpan.FromSeconds(0.35);
    private const float MoveLimit = 8;
    private const int TapFinger = 1;

    private bool _held;
    private Vector2 _pressPosition;
    private TimeSpan _pressTime;
    private Vector2? _liftAfterTap;

    public MouseTouch(Game game) : base(game)
    {
        UpdateOrder = -1;
    }

    public override void Update(GameTime gameTime)
    {
        var mouse = Mouse.GetState();
        var position = new Vector2(mouse.X, mouse.Y);
        bool pressed = mouse.LeftButton == ButtonState.Pressed;
        if (_liftAfterTap is Vector2 liftPosition)
        {
            Send(0, TouchLocationState.Released, liftPosition, true);
            _liftAfterTap = null;
        }
        else if (_held && pressed)
        {
            Send(0, TouchLocationState.Moved, position, true);
        }
        else if (_held)
        {
            _held = false;
            if (gameTime.TotalGameTime - _pressTime <= ClickLimit && Vector2.Distance(_pressPosition, position) <= MoveLimit)
            {
                Send(TapFinger, TouchLocationState.Pressed, position, false);
                Send(TapFinger, TouchLocationState.Released, position, false);
                _liftAfterTap = position;
            }
            else
            {
                Send(0, TouchLocationState.Released, position, true);
            }
        }
        else if (pressed)
        {
            Send(0, TouchLocationState.Pressed, position, true);
            _held = true;
            _pressPosition = position;
            _pressTime = gameTime.TotalGameTime;
        }
    }

    private void Send(int finger, TouchLocationState state, Vector2 position, bool isMouse)
    {
        AddEvent.Invoke(TouchPanelStateField.GetValue(Game.Window), new object[] { finger, state, position, isMouse });
    }
}

/// <summary>
/// The phone's Back key is Backspace. MonoGame for Android reports Back as player one's gamepad Back button, so while
/// Backspace is held, the Back button of an SDL virtual game controller is held; SDL maps such a controller's five
/// buttons as a, b, x, y and back, and MonoGame opens it as player one's gamepad on the next frame. The imports bind to
/// the SDL library that MonoGame has loaded: a second copy would not share its joysticks.
/// </summary>
internal class BackKey : GameComponent
{
    private const int GameControllerType = 1;
    private const int ButtonCount = 5;
    private const int BackButton = 4;

    private readonly IntPtr _joystick;

    static BackKey()
    {
        var sdl = (IntPtr)typeof(Game).Assembly.GetType("Sdl").GetField("NativeLibrary").GetValue(null);
        NativeLibrary.SetDllImportResolver(typeof(BackKey).Assembly, (name, assembly, path) => name == "SDL2" ? sdl : IntPtr.Zero);
    }

    public BackKey(Game game) : base(game)
    {
        _joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(GameControllerType, 0, ButtonCount, 0));
    }

    public override void Update(GameTime gameTime)
    {
        SDL_JoystickSetVirtualButton(_joystick, BackButton, (byte)(Keyboard.GetState().IsKeyDown(Keys.Back) ? 1 : 0));
    }

    [DllImport("SDL2")]
    private static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);

    [DllImport("SDL2")]
    private static extern IntPtr SDL_JoystickOpen(int deviceIndex);

    [DllImport("SDL2")]
    private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
}
