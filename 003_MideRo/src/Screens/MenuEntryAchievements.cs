/*
 * Keeps this menu entry's active state in line with achievements sign-in. After the base update
 * each frame, it is inactive while PhoneAchievements reports the player signed out.
 */
using MideRo.Phone;
using Microsoft.Xna.Framework;

namespace MideRo.Screens
{
    internal class MenuEntryAchievements : MenuEntry
    {
        #region Constructor

        public MenuEntryAchievements(Screens currentScreen, string text, bool isActive)
            : base(currentScreen, text, isActive)
        {
        }

        #endregion

        #region Methods

        public override void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            base.Update(screen, isSelected, gameTime);
            IsActive = !PhoneAchievements.Instance.SignedOut;
        }

        #endregion
    }
}
