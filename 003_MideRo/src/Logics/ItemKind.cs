/*
 * Names pickup kinds: life, diamond, and the special jump and speed.
 */
namespace MideRo.Logics
{
    public enum ItemKind
    {
        life,
        diamond,
        special_jump,
        special_speed
    }
}
