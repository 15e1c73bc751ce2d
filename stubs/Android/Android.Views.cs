// Stand-in: Android.Views, Android.Widget and Android.Util, the members that the game calls. Views draw nothing:
// the game draws itself through MonoGame in its own window. The screen is 1280x720 unless the host says otherwise.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;

namespace Android.Views
{
    [Flags]
    public enum SystemUiFlags
    {
        LowProfile = 0x1,
        HideNavigation = 0x2,
        Fullscreen = 0x4,
        LayoutHideNavigation = 0x200,
        LayoutFullscreen = 0x400,
        LayoutFlags = 0x600,
        Immersive = 0x800
    }

    public enum StatusBarVisibility
    {
        Visible = 0,
        Hidden = 1
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        LayoutNoLimits = 0x200
    }

    public enum LayoutInDisplayCutoutMode
    {
        Default = 0,
        ShortEdges = 1
    }

    [Flags]
    public enum GravityFlags
    {
        CenterHorizontal = 0x1,
        Bottom = 0x50
    }

    public enum Keycode
    {
        Home = 3,
        Back = 4
    }

    public class KeyCharacterMap : Java.Lang.Object
    {
        /// <summary>
        /// This device has no hardware keys: its only input is the touch screen (the mouse).
        /// </summary>
        public static bool DeviceHasKey(Keycode keyCode)
        {
            return false;
        }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
        }

        public StatusBarVisibility SystemUiVisibility { get; set; }

        /// <summary>
        /// Empty here: on Android this sets the view's background to the given drawable resource.
        /// </summary>
        public void SetBackgroundResource(int resid)
        {
        }
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; set; }

        public LayoutInDisplayCutoutMode LayoutInDisplayCutoutMode { get; set; }
    }

    public class Window : Java.Lang.Object
    {
        public Window(Context context)
        {
            DecorView = new View(context);
        }

        public View DecorView { get; }

        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();

        /// <summary>
        /// The flags are only stored in Attributes here; on Android they also change the real
        /// window, so KeepScreenOn keeps the display awake.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags)
        {
            Attributes.Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Attributes.Flags &= ~flags;
        }
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// The screen's size in pixels; the host may set another.
        /// </summary>
        internal static int Width = 1280;
        internal static int Height = 720;

        public void GetRealMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.WidthPixels = Width;
            outMetrics.HeightPixels = Height;
        }
    }

    public class WindowManager : Java.Lang.Object
    {
        public Display DefaultDisplay { get; } = new Display();
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.View
    {
        private readonly List<Android.Views.View> _children = new List<Android.Views.View>();

        public FrameLayout(Context context) : base(context)
        {
        }

        /// <summary>
        /// Only records the child: Android throws when the child already has a parent, while here
        /// the same view can be added twice, and nothing is laid out or drawn.
        /// </summary>
        public void AddView(Android.Views.View child)
        {
            _children.Add(child);
        }

        public void RemoveView(Android.Views.View view)
        {
            _children.Remove(view);
        }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }
}
