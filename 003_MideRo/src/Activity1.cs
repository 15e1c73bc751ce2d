/*
 * Starts the game as the Android launcher activity. On creation it hides the system bars, checks
 * for hardware home and back keys, measures the full screen and builds the game with those values.
 * It then stacks the game view under a splash image in one frame layout and removes the splash
 * when the game raises its loading-content event. The achievements helper, when present, is bound
 * to this activity and receives start, stop and activity-result calls.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using MideRo.Phone;
using MideRo.Phone.Android;
using System;
using System.Threading.Tasks;

namespace MideRo
{
    [Activity(Label = "Lanrevo's Adventure", MainLauncher = true, Icon = "@drawable/icon", Theme = "@style/Theme.Splash", AlwaysRetainTaskState = true, LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.SensorLandscape
                , ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden)]
    public class Activity1 : Microsoft.Xna.Framework.AndroidGameActivity
    {
        private AndroidAchievements _achievementsHelper;

        private FrameLayout _layout;
        private View _splashView;

        /// <summary>
        /// Requests immersive fullscreen with hidden navigation, and lets the window extend past
        /// the screen decorations.
        /// </summary>
        private void HideStatusAndButtons()
        {
            // This work only for android 4.4+
            SystemUiFlags flags = SystemUiFlags.LayoutFlags | SystemUiFlags.LowProfile |
                SystemUiFlags.Immersive | SystemUiFlags.Fullscreen | SystemUiFlags.LayoutFullscreen |
                SystemUiFlags.LayoutHideNavigation | SystemUiFlags.HideNavigation;

            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)flags;

            // The display-cutout mode property only exists from API 28 (P), so older devices skip
            // it; short-edges mode lets content draw into a notch.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
            {
                Window.Attributes.LayoutInDisplayCutoutMode = LayoutInDisplayCutoutMode.ShortEdges;
            }

            Window.AddFlags(WindowManagerFlags.LayoutNoLimits);
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Xamarin.Forms.Forms.Init(this, bundle);


            // Unhandled Exception in Mono
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += (o, e) =>
            {
            };

            TaskScheduler.UnobservedTaskException += (o, e) =>
            {
            };

            // Stays false if the key query throws, so the game then treats the device as having no
            // hardware buttons.
            bool backAndMenuButtonsExist = false;
            try
            {
                bool hasHomeButton = Android.Views.KeyCharacterMap.DeviceHasKey(Keycode.Home);
                bool hasBackButton = Android.Views.KeyCharacterMap.DeviceHasKey(Keycode.Back);
                // True only when both the home key and the back key are reported.
                backAndMenuButtonsExist = hasHomeButton && hasBackButton;
            }
            catch (System.Exception) { }

            HideStatusAndButtons();

            ((AndroidFileSystemHelper)PhoneFileSystemHelper.Instance).SetAssetManager(Assets);


            Display display = WindowManager.DefaultDisplay;
            DisplayMetrics metrics = new DisplayMetrics();
            // GetRealMetrics reports the full physical size, including the area of the hidden
            // bars, which matches the fullscreen layout set above.
            display.GetRealMetrics(metrics);


            // The tuple is height first, then width; a 2340x1080 landscape screen gives (1080,
            // 2340).
            var g = new GameStateManagementGame(backAndMenuButtonsExist, new System.Tuple<int, int>(metrics.HeightPixels, metrics.WidthPixels));
            g.OnLoadingContent += G_OnLoadingContent;

            // Create a new Layout
            _layout = new FrameLayout(ApplicationContext);

            // Add game view
            var javaObject = (View)g.Services.GetService(typeof(View));
            _layout.AddView(javaObject);

            // Resolves the splash drawable by name at runtime; GetIdentifier returns 0 if no such
            // resource exists.
            int splashID = Resources.GetIdentifier("splash", "drawable", PackageName);

            _splashView = new ImageView(ApplicationContext);
            _splashView.SetBackgroundResource(splashID);
            // Added after the game view, so the FrameLayout draws the splash on top of it until
            // G_OnLoadingContent removes it.
            _layout.AddView(_splashView);


            // Add achievements
            _achievementsHelper = PhoneAchievements.Instance as AndroidAchievements;
            // The as cast yields null on other platform implementations, so every lifecycle
            // forwarding below checks for null.
            if (_achievementsHelper != null)
            {
                _achievementsHelper.SetActivity(this);
                _achievementsHelper.Initialize(javaObject);
            }

            // Set the view to the Layout
            SetContentView(_layout);

            // Set before the keep-awake call, which receives g.AndroidActivity.
            g.AndroidActivity = this;
            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
                PhoneHelpersLibrary.Instance.KeepScreenAwakeOn(g.AndroidActivity);
            // Run comes last, after the content view and the event handler are in place.
            g.Run();
        }

        private void G_OnLoadingContent(object sender, System.EventArgs e)
        {
            // Removing the splash uncovers the game view beneath it.
            _layout.RemoveView(_splashView);
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);
            // The system can bring the bars back while focus is away, so regaining focus reapplies
            // the immersive flags.
            if (hasFocus)
                HideStatusAndButtons();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnStart()
        {
            base.OnStart();

            if (_achievementsHelper != null)
                _achievementsHelper.Start();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, global::Android.Content.Intent data)
        {
            // The helper sees the result before the base activity handles it.
            if (_achievementsHelper != null)
                _achievementsHelper.OnActivityResult(requestCode, resultCode, data);

            base.OnActivityResult(requestCode, resultCode, data);
        }

        protected override void OnStop()
        {
            // The helper is stopped before the base stop, the reverse of OnStart.
            if (_achievementsHelper != null)
                _achievementsHelper.Stop();

            base.OnStop();
        }
    }
}
