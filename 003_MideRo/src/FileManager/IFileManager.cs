/*
 * Loads and saves the configuration and the local profile information, each through a matching
 * pair.
 */
using MideRo.Logics;

namespace MideRo.FileManager
{
    public interface IFileManager
    {
        Configuration LoadConfiguration();
        void SaveConfiguration(Configuration conf);

        ProfileInformationLocal LoadLocalProfileInformation();
        void SaveLocalProfileInformation(ProfileInformationLocal info);
    }
}
