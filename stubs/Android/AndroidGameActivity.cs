// Stand-in: MonoGame's Android activity, Microsoft.Xna.Framework.AndroidGameActivity. On a phone the game's Run()
// returns and its loop starts once the activity is started and resumed; MonoGame DesktopGL's Run() blocks until the
// window closes, so this activity tells the host when the game loop has started, to start it from there.
using System;
using System.Reflection;
using Android.App;
using Android.Views;

namespace Microsoft.Xna.Framework
{
    public class AndroidGameActivity : Activity
    {
        private Game _game;

        internal Game Game => _game;

        /// <summary>
        /// Raised by the game's first update.
        /// </summary>
        internal event EventHandler GameLoopStarted;

        /// <summary>
        /// The activity sets the game's view as its content just before running the game. MonoGame gives its Android
        /// activity the game; DesktopGL keeps the game it runs in Game.Instance, which it does not make public.
        /// </summary>
        public override void SetContentView(View view)
        {
            base.SetContentView(view);
            _game = (Game)typeof(Game).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            _game.Components.Add(new FirstUpdate(this));
        }

        /// <summary>
        /// A finished activity is destroyed, and MonoGame's activity ends its game with it: here that closes the
        /// window.
        /// </summary>
        public override void FinishAndRemoveTask()
        {
            _game.Exit();
        }

        private class FirstUpdate : GameComponent
        {
            private readonly AndroidGameActivity _activity;

            public FirstUpdate(AndroidGameActivity activity) : base(activity._game)
            {
                _activity = activity;
            }

            public override void Update(GameTime gameTime)
            {
                Game.Components.Remove(this);
                _activity.GameLoopStarted?.Invoke(_activity, EventArgs.Empty);
            }
        }
    }
}
