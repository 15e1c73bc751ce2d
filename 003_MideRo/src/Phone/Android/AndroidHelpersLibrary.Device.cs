using Android.App;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MideRo.Phone.Android
{
    partial class AndroidHelpersLibrary
    {
        /// <summary>
        /// The device's Android id: 16 hex digits that stay the same for this app on this device.
        /// </summary>
        public string GetPhoneId()
        {
            return global::Android.Provider.Settings.Secure.GetString(Application.Context.ContentResolver,
                global::Android.Provider.Settings.Secure.AndroidId);
        }

        /// <summary>
        /// Lists asset folders as AndroidFileSystemHelper.GetFilesPathsInFolder lists files: folderName must end
        /// with one separator, and only names without a dot are kept, so files are left out.
        /// </summary>
        public List<string> GetFoldersPathsInFolder(string folderName)
        {
            var folder = folderName.Substring(0, folderName.Length - 1);
            return Application.Context.Assets.List(folder).Where(x => !x.Contains(".")).Select(
                x => Path.Combine(folderName, x)).ToList();
        }
    }
}
