/*
 * Defines the WindowsPhone symbol and declares WPManager, an internal IFileManager with no
 * members.
 */
#define WindowsPhone

using MideRo.FileManager;
using MideRo.Logics;
using System.IO.IsolatedStorage;

namespace MideRo.Phone.WindowsPhone
{
    internal class WPManager : IFileManager
    {
    }
}
