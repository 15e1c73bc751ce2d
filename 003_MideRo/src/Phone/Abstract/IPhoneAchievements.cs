/*
 * Wraps an achievement service: sign in or out, check availability, show the list, and unlock or
 * increment an achievement by code.
 */
namespace MideRo.Phone.Abstract
{
    public interface IPhoneAchievements
    {
        bool SignedOut { get; set; }

        void SignIn();
        void SignOut();

        bool AreAchievementsWorking();
        void ShowAchievements();

        void UnlockAchievement(string achievementCode);
        /// <summary>
        /// The increment defaults to 1.
        /// </summary>
        void IncrementAchievement(string achievementCode, int increment = 1);
    }
}
