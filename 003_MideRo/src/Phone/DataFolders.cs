/*
 * Names the data folders that file reads take to locate files, including Fake.
 */
namespace MideRo.Phone
{
    public enum DataFolders
    {
        Data,
        DataConf,
        DataPlayer,
        DataLevel,
        DataLevelMenu,
        DataLevelCutScenes,
        Fake
    }
}
