/*
 * Defines the WindowsPhone symbol and declares WPFileSystemHelper, an IPhoneFileSystemHelper with
 * no members.
 */
#define WindowsPhone

using MideRo.Phone.Abstract;

namespace MideRo.Phone.WindowsPhone
{
    public class WPFileSystemHelper : IPhoneFileSystemHelper
    {
    }
}
