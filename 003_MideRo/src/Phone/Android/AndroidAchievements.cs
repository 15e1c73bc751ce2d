/*
 * Connects the game to Google Play Games through a GoogleApiClient and unlocks, increments and
 * shows achievements. SetActivity must run before Initialize or any other call, because each of
 * them reads preferences or builds the client through the stored activity. A signed-out flag and
 * the player id are kept in private shared preferences. A flag set to true blocks automatic
 * connection until SignIn is called explicitly. Connection outcomes come back through the client
 * callbacks, which update the _signingIn and _resolving flags and raise the three events. A local
 * set of unlocked ids stops repeat unlock calls from reaching the service.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Games;
using Android.Gms.Games.Achievement;
using Android.OS;
using Android.Runtime;
using Android.Views;
using MideRo.Phone.Abstract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MideRo.Phone.Android
{
    class AndroidAchievements : Java.Lang.Object, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener, IPhoneAchievements
    {
        private GoogleApiClient _client;
        private Activity _activity;
        const int REQUEST_ACHIEVEMENTS = 9004;

        /// <summary>
        /// Request code for the resolution activity started in OnConnectionFailed. OnActivityResult
        /// acts only on this code.
        /// </summary>
        const int RC_RESOLVE = 9001;

        const string _sharedPreferences = "googleplayservicessettings";
        const string _playerId = "playerid";
        const string _signedOutFlag = "SignedOut";

        /// <summary>
        /// Ids known to be unlocked, filled by LoadAchievements and UnlockAchievement.
        /// IncrementAchievement only reads this set and never adds to it.
        /// </summary>
        private HashSet<string> _unlockedAchievements;

        /// <summary>
        /// Starts as true. Initialize then replaces it with the stored flag, and a missing flag
        /// also reads as true.
        /// </summary>
        private bool _signedOut = true;
        /// <summary>
        /// While true, Start connects even when SignedOut is true. An explicit SignIn therefore
        /// overrides the stored sign-out.
        /// </summary>
        private bool _signingIn;
        /// <summary>
        /// Set while a resolution activity is showing, so further failure callbacks return early
        /// instead of launching a second resolution.
        /// </summary>
        private bool _resolving = false;
        private GravityFlags _gravityForPopups = GravityFlags.Bottom | GravityFlags.CenterHorizontal;

        public View ViewForPopups { get; set; }

        public event EventHandler OnSignedIn;
        public event EventHandler OnSignInFailed;
        public event EventHandler OnSignedOut;

        /// <summary>
        /// ViewForPopups is assigned before CreateClient so that the builder can attach it. The
        /// client is built only when the user was not signed out last time, but Initialize itself
        /// does not connect it.
        /// </summary>
        public void Initialize(View view)
        {
            var preferences = _activity.GetSharedPreferences(_sharedPreferences, FileCreationMode.Private);
            _signedOut = preferences.GetBoolean(_signedOutFlag, true);
            ViewForPopups = view;
            _unlockedAchievements = new HashSet<string>();
            if (!_signedOut)
            {
                CreateClient();
                if (_client != null)
                {
                    LoadAchievements();
                }
            }
        }

        /// <summary>
        /// Runs on a background task, so Initialize returns at once. Play Games state 0 means
        /// unlocked, and those ids go into the set. Any exception is swallowed and leaves the set
        /// as it is.
        /// </summary>
        private void LoadAchievements()
        {
            new System.Threading.Tasks.Task(() =>
            {
                try
                {
                    GamesClass.Achievements.Load(_client, true);
                    var achievementsTask = GamesClass.Achievements.LoadAsync(_client, false);
                    achievementsTask.Wait();
                    if (achievementsTask.Result.Status.StatusMessage == "STATUS_OK")
                    {
                        foreach (var achievement in achievementsTask.Result.Achievements.ToList())
                        {
                            if (achievement.State == 0)
                            {
                                _unlockedAchievements.Add(achievement.AchievementId);
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }).Start();
        }

        public bool SignedOut
        {
            get { return _signedOut; }
            // Writes to preferences only when the value actually changes, so repeated assignments
            // of the same value cost nothing.
            set
            {
                if (_signedOut != value)
                {
                    _signedOut = value;
                    using (var preferences = _activity.GetSharedPreferences(_sharedPreferences, FileCreationMode.Private))
                    using (var editor = preferences.Edit())
                    {
                        editor.PutBoolean(_signedOutFlag, _signedOut);
                        editor.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns without connecting, and without raising any event, when the client is already
        /// connected or connecting, or when Play services are unavailable. Otherwise Start
        /// connects, and _signingIn lets it pass the SignedOut check.
        /// </summary>
        public void SignIn()
        {
            _signingIn = true;

            if(_client==null)
            {
                CreateClient();
            }
            if (_client.IsConnected)
            {
                return;
            }

            if (_client.IsConnecting)
            {
                return;
            }

            if (GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this._activity) != ConnectionResult.Success)
            {
                return;
            }

            Start();
        }

        internal void SetActivity(Activity1 activity1)
        {
            this._activity = activity1;
        }

        /// <summary>
        /// A non-empty stored player id preselects the account. Popups sit at the bottom centre,
        /// and they use ViewForPopups only when that view was set before the client was built.
        /// </summary>
        private void CreateClient()
        {
            string accountName = _activity.GetSharedPreferences(_sharedPreferences, FileCreationMode.Private).GetString(_playerId, string.Empty);
            var builder = new GoogleApiClient.Builder(_activity, this, this);
            builder.AddApi(GamesClass.API);
            builder.AddScope(GamesClass.ScopeGames);
            builder.SetGravityForPopups((int)this._gravityForPopups);

            if (ViewForPopups != null)
            {
                builder.SetViewForPopups(ViewForPopups);
            }
            if (!string.IsNullOrEmpty(accountName))
            {
                builder.SetAccountName(accountName);
            }
            _client = builder.Build();
        }

        /// <summary>
        /// The persisted flag becomes true in every case. Signing out of Play, clearing the stored
        /// player id, disposing the client and raising OnSignedOut happen only when a connected
        /// client exists. Setting _client to null makes the next SignIn build a fresh client.
        /// </summary>
        public void SignOut()
        {
            SignedOut = true;

            if (_client != null && _client.IsConnected)
            {
                GamesClass.SignOut(_client);
                Stop();
                using (var editor = _activity.GetSharedPreferences(_sharedPreferences, FileCreationMode.Private).Edit())
                {
                    editor.PutString(_playerId, string.Empty);
                    editor.Commit();
                }

                _client.Dispose();
                _client = null;

                if (OnSignedOut != null)
                {
                    OnSignedOut(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Does nothing when the user signed out and no explicit sign-in is pending. This lets a
        /// lifecycle call to Start leave a signed-out user disconnected.
        /// </summary>
        public void Start()
        {
            if (SignedOut && !_signingIn)
            {
                return;
            }

            if (_client != null && !_client.IsConnected)
            {
                _client.Connect();
            }
        }

        public void Stop()
        {
            if (_client != null && _client.IsConnected)
            {
                _client.Disconnect();
            }
        }

        /// <summary>
        /// Marks the user as signed in, which persists false, and clears the pending sign-in and
        /// resolution flags before raising OnSignedIn.
        /// </summary>
        public void OnConnected(Bundle connectionHint)
        {
            _resolving = false;

            SignedOut = false;
            _signingIn = false;

            using (var preferences = _activity.GetSharedPreferences(_sharedPreferences, FileCreationMode.Private))
            using (var editor = preferences.Edit())
            {
                editor.Commit();
            }

            if (OnSignedIn != null)
            {
                OnSignedIn(this, EventArgs.Empty);
            }
        }

        public void UnlockAchievement(string achievementCode)
        {
            // An id already in the local set is skipped. Adding it after Unlock keeps later calls
            // for the same id local.
            if (AreAchievementsWorking()&&(!_unlockedAchievements.Contains(achievementCode)))
            {
                GamesClass.Achievements.Unlock(_client, achievementCode);
                _unlockedAchievements.Add(achievementCode);
            }
        }

        public void ShowAchievements()
        {
            if (AreAchievementsWorking())
            {
                var intent = GamesClass.Achievements.GetAchievementsIntent(_client);
                _activity.StartActivityForResult(intent, REQUEST_ACHIEVEMENTS);
            }
        }

        /// <summary>
        /// Clears both pending flags, disconnects the client and reports the suspension through
        /// OnSignInFailed.
        /// </summary>
        public void OnConnectionSuspended(int resultCode)
        {
            _resolving = false;
            SignedOut = false;
            _signingIn = false;
            _client.Disconnect();

            if (OnSignInFailed != null)
            {
                OnSignInFailed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A failure that has a resolution launches the resolution activity with RC_RESOLVE. The
        /// flow only continues if the activity's result is passed to OnActivityResult. A failure
        /// with no resolution persists SignedOut as true and raises OnSignInFailed.
        /// </summary>
        public void OnConnectionFailed(ConnectionResult result)
        {
            if (_resolving)
            {
                return;
            }

            if (result.HasResolution)
            {
                _resolving = true;
                result.StartResolutionForResult(_activity, RC_RESOLVE);
                return;
            }

            _resolving = false;
            SignedOut = true;
            _signingIn = false;

            if (OnSignInFailed != null)
            {
                OnSignInFailed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// On Ok, Start retries the connection, and _signingIn is still true from SignIn. Any other
        /// result ends the attempt and raises OnSignInFailed, but leaves the stored SignedOut flag
        /// unchanged.
        /// </summary>
        public void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == RC_RESOLVE)
            {
                if (resultCode == Result.Ok)
                {
                    Start();
                }
                else
                {
                    _resolving = false;
                    _signingIn = false;
                    if (OnSignInFailed != null)
                    {
                        OnSignInFailed(this, EventArgs.Empty);
                    }
                }
            }
        }

        public void IncrementAchievement(string achievementCode, int increment = 1)
        {
            if (AreAchievementsWorking() && (!_unlockedAchievements.Contains(achievementCode)))
            {
                GamesClass.Achievements.Increment(_client, achievementCode, increment);
            }
        }

        /// <summary>
        /// All three conditions must hold. A client built by Initialize but never connected still
        /// reports false here.
        /// </summary>
        public bool AreAchievementsWorking()
        {
            return _client != null && !SignedOut && _client.IsConnected;
        }
    }
}
