// Stand-in: Google Play Games sign-in and achievements, the members that the game calls. The games service is this
// process: connecting succeeds at once (the callbacks are called), unlocks and increments are kept in memory, and
// its screens show nothing.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.Gms.Games.Achievement;
using Android.OS;
using Android.Views;

namespace Android.Gms.Common
{
    /// <summary>
    /// Google Play Games here is a set of in-memory objects: Builder keeps only the connection
    /// callbacks, Connect calls them at once, and Achievements creates an entry per id on first use
    /// and hands out copies on Load.
    /// </summary>
    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;

        /// <summary>
        /// Connecting never fails here, so there is never anything to resolve.
        /// </summary>
        public bool HasResolution => false;

        public void StartResolutionForResult(Activity activity, int requestCode)
        {
        }
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            // Any device counts as having Play services here, unlike Android, which returns a
            // nonzero code when they are missing or out of date.
            return ConnectionResult.Success;
        }
    }
}

namespace Android.Gms.Common.Apis
{
    public class Api : Java.Lang.Object
    {
    }

    public class Scope : Java.Lang.Object
    {
    }

    public class Statuses : Java.Lang.Object
    {
        public Statuses(string statusMessage)
        {
            StatusMessage = statusMessage;
        }

        public string StatusMessage { get; }
    }

    public class GoogleApiClient : Java.Lang.Object
    {
        public interface IConnectionCallbacks
        {
            void OnConnected(Bundle connectionHint);
            void OnConnectionSuspended(int cause);
        }

        public interface IOnConnectionFailedListener
        {
            void OnConnectionFailed(Android.Gms.Common.ConnectionResult result);
        }

        private readonly IConnectionCallbacks _callbacks;

        private GoogleApiClient(IConnectionCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        public bool IsConnected { get; private set; }

        public bool IsConnecting => false;

        public void Connect()
        {
            // Android connects in the background and calls OnConnected later; here the call
            // happens inside Connect, with a null hint.
            IsConnected = true;
            _callbacks.OnConnected(null);
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>
        /// The account, the scope and where popups go make no difference here.
        /// </summary>
        public class Builder : Java.Lang.Object
        {
            private readonly IConnectionCallbacks _callbacks;

            public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener)
            {
                // The failure listener is dropped here, so it is never called.
                _callbacks = connectedListener;
            }

            public Builder AddApi(Api api) => this;
            public Builder AddScope(Scope scope) => this;
            public Builder SetGravityForPopups(int gravity) => this;
            public Builder SetViewForPopups(View view) => this;
            public Builder SetAccountName(string accountName) => this;

            public GoogleApiClient Build()
            {
                return new GoogleApiClient(_callbacks);
            }
        }
    }
}

namespace Android.Gms.Games
{
    public static class GamesClass
    {
        public static Api API { get; } = new Api();
        public static Scope ScopeGames { get; } = new Scope();
        public static Achievements Achievements { get; } = new Achievements();

        /// <summary>
        /// Nothing is kept about the player's session here; the client stays connected until disconnected.
        /// </summary>
        public static void SignOut(GoogleApiClient client)
        {
        }
    }
}

namespace Android.Gms.Games.Achievement
{
    public class AchievementEntity : Java.Lang.Object
    {
        public const int StateUnlocked = 0;
        public const int StateRevealed = 1;

        public string AchievementId { get; set; }
        public int State { get; set; } = StateRevealed;
        public int CurrentSteps { get; set; }
    }

    /// <summary>
    /// The player's achievements, kept in memory. The steps an incremental achievement needs are not known here, so
    /// increments add up without unlocking it.
    /// </summary>
    public class Achievements : Java.Lang.Object
    {
        private readonly Dictionary<string, AchievementEntity> _achievements = new Dictionary<string, AchievementEntity>();

        public class LoadAchievementsResult : Java.Lang.Object
        {
            public Statuses Status { get; set; }
            public List<AchievementEntity> Achievements { get; set; }
        }

        public Task<LoadAchievementsResult> Load(GoogleApiClient client, bool forceReload)
        {
            return LoadAsync(client, forceReload);
        }

        public Task<LoadAchievementsResult> LoadAsync(GoogleApiClient client, bool forceReload)
        {
            lock (_achievements)
            {
                var achievements = _achievements.Values.Select(x => new AchievementEntity
                {
                    AchievementId = x.AchievementId, State = x.State, CurrentSteps = x.CurrentSteps
                }).ToList();
                return Task.FromResult(new LoadAchievementsResult { Status = new Statuses("STATUS_OK"), Achievements = achievements });
            }
        }

        public void Unlock(GoogleApiClient client, string id)
        {
            lock (_achievements)
            {
                Get(id).State = AchievementEntity.StateUnlocked;
            }
        }

        public void Increment(GoogleApiClient client, string id, int numSteps)
        {
            lock (_achievements)
            {
                Get(id).CurrentSteps += numSteps;
            }
        }

        /// <summary>
        /// The achievements screen, which shows nothing here.
        /// </summary>
        public Intent GetAchievementsIntent(GoogleApiClient client)
        {
            return new Intent();
        }

        private AchievementEntity Get(string id)
        {
            if (!_achievements.TryGetValue(id, out var achievement))
            {
                achievement = new AchievementEntity { AchievementId = id };
                _achievements.Add(id, achievement);
            }
            return achievement;
        }
    }
}
