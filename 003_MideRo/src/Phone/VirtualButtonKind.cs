/*
 * Distinguishes virtual buttons that enter a character, erase one, or confirm.
 */
namespace MideRo.Phone
{
    public enum VirtualButtonKind
    {
        Character,
        Backspace,
        Confirm
    }
}
