/*
 * Checks that AndroidAchievements passes an unlock on to the games service only while signed in.
 * One unlock is made between SignIn and SignOut and another after SignOut. The achievements loaded
 * back from GamesClass.Achievements must hold the first as unlocked and must not hold the second.
 */
using System.Linq;
using System.Threading.Tasks;
using Android.Gms.Games;
using Android.Gms.Games.Achievement;
using MideRo.Phone.Android;
using Xunit;

namespace MideRo.Tests.Android
{
    public class AndroidAchievementsTests
    {
        [Fact]
        public async Task UnlocksReachTheGamesServiceOnlyWhileSignedIn()
        {
            var achievements = new AndroidAchievements();
            achievements.SetActivity(new Activity1());
            achievements.Initialize(null);

            achievements.SignIn();
            achievements.UnlockAchievement("UNLOCKED_SIGNED_IN");
            achievements.SignOut();
            achievements.UnlockAchievement("UNLOCKED_SIGNED_OUT");

            var sent = (await GamesClass.Achievements.LoadAsync(null, false)).Achievements;
            Assert.Equal(AchievementEntity.StateUnlocked, sent.Single(x => x.AchievementId == "UNLOCKED_SIGNED_IN").State);
            Assert.DoesNotContain(sent, x => x.AchievementId == "UNLOCKED_SIGNED_OUT");
        }
    }
}
