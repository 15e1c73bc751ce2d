// Stand-in: Android.App, the members that the game calls. The lifecycle methods are called by the host
// (stubs/AndroidHost) in Android's order.
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum LaunchMode
    {
        SingleTask = 2
    }

    public enum ScreenOrientation
    {
        SensorLandscape = 6
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    /// <summary>
    /// Marks an activity for the manifest; the host starts the one with MainLauncher set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Activity()
        {
            Window = new Window(this);
        }

        public Window Window { get; }

        public WindowManager WindowManager { get; } = new WindowManager();

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        public virtual void OnWindowFocusChanged(bool hasFocus)
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// Views draw nothing here: the game draws itself through MonoGame.
        /// </summary>
        public virtual void SetContentView(View view)
        {
        }

        /// <summary>
        /// The screens that the game opens (Google Play Games') show nothing here, so each one is closed at once,
        /// as by the Back key.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            OnActivityResult(requestCode, Result.Canceled, null);
        }

        /// <summary>
        /// The activity that runs the game ends it (see AndroidGameActivity).
        /// </summary>
        public virtual void FinishAndRemoveTask()
        {
        }
    }
}
