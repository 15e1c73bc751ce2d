/*
 * Defines the WindowsPhone symbol; WPHelpersLibrary's CheckInternetAccess returns without doing
 * any work.
 */
#define WindowsPhone

using MideRo.Phone.Abstract;

namespace MideRo.Phone.WindowsPhone 
{
    class WPHelpersLibrary : IPhoneHelpersLibrary
    {
        public void CheckInternetAccess()
        {

        }
    }
}
