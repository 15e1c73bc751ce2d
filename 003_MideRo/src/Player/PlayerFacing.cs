/*
 * Lists eight player facing directions, each pinned to an explicit value from 0 to 7.
 */
using MideRo.Screens;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Player
{
    public enum PlayerFacing
    {
        Ahead = 0,
        AheadLeft = 1,
        AheadRight = 2,
        Left = 3,
        Right = 4,
        Back = 5,
        BackLeft = 6,
        BackRight = 7
    };
}
