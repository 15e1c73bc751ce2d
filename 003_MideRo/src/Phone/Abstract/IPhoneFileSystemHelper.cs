/*
 * Reads files by a full path or by a name plus a DataFolders location. It returns raw bytes, a
 * stream, XML as an XElement or XDocument, text lines, or the file paths in a folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace MideRo.Phone.Abstract
{
    public interface IPhoneFileSystemHelper
    {
        byte[] GetFileBytes(string pathToFile);

        byte[] GetFileBytes(string path, string fileName);

        bool FileExists(string fileName);

        /// <summary>
        /// The stream and XML reads take a folder, while the byte and text reads take paths.
        /// </summary>
        Stream GetFileStream(string fileName, DataFolders folder);

        XElement GetXmlFile2(string fileName, DataFolders folder);

        XDocument GetXmlFile(string fileName, DataFolders folder);

        List<string> GetTextFile(string path);

        List<string> GetFilesPathsInFolder(string folderName);
    }
}
