/*
 * Names the three phone platform kinds the code can tell apart.
 */
namespace FennoLia.Phone
{
    public enum PhoneType
    {
        Android,
        WindowsPhone_Pc,
        IOS
    }
}
