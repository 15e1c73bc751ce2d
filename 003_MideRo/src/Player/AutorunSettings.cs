/*
 * Groups autorun tuning values (normal and boost speed multipliers, a boost duration, a turn
 * multiplier and a jump boost) as public mutable fields with default values.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace MideRo.Player
{
    public class AutorunSettings
    {
        public float AutorunSpeedNormalModifier = 2.0f;
        public float AutorunSpeedBoostModifier = 3.0f;
        public int AutorunSpeedBoostTime = 3000;
        public float AutorunTurnSpeedModifier = 2.0f;
        public float AutorunJumpBoost = 3.0f;
    }
}
