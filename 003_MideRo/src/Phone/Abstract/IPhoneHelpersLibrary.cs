/*
 * Declares the device services a platform implementation must supply: opening sites, fetching
 * text, checking connectivity, and reading battery, identity, memory and culture.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;

namespace MideRo.Phone.Abstract
{
    public interface IPhoneHelpersLibrary
    {
    	void OpenFacebookSite();
    	void OpenSite(string uriToLaunch);
    	Task<string> DownloadText(string url);
    	bool IsInternetAccess();
        int GetBatteryLevel();
        string GetPhoneId();
        string GetPhoneManufacturer();
        string GetPhoneName();
        string GetCurrentMemoryUsage();
        bool IsLowMemory();
        /// <summary>
        /// The activity is passed as object, so the interface itself needs no platform type.
        /// </summary>
        void KeepScreenAwakeOn(object activityToCast);
        void KeepScreenAwakeOff(object activityToCast);
        List<string> GetFoldersPathsInFolder(string folderName);
        void CleanPhoneMemoryGC();
        CultureInfo GetPhoneCulture();
        void CheckInternetAccess();
        void OpenInstagramSite();
    }
}
