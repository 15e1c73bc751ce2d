/*
 * Names the seven surface kinds a player can be walking on.
 */
namespace MideRo.Player
{
    public enum WalkingOn
    {
        Concrete,
        Dirt,
        Grass,
        Water,
        Sand,
        Snow,
        Wood
    }
}
