// Stand-in: Android.Media. The game only names the namespace (a using); nothing in it is called.
namespace Android.Media
{
    /// <summary>
    /// Here only so that the namespace exists.
    /// </summary>
    public class AudioManager : Java.Lang.Object
    {
    }
}
