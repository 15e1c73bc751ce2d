/*
 * Reads bundled Android assets through an AssetManager as existence checks, folder listings, byte
 * arrays, streams, XML documents and text lines. SetAssetManager must be called first, because
 * every other method goes through _assetManager. All paths are relative to the assets root.
 */
using Android.Content.Res;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MideRo.Phone.Android
{
    class AndroidFileSystemHelper : MideRo.Phone.Abstract.IPhoneFileSystemHelper
    {
        private AssetManager _assetManager;

        public void SetAssetManager(AssetManager assetManager)
        {
            _assetManager = assetManager;
        }

        /// <summary>
        /// Splits at the last "/", so "Maps/a.xml" checks for "a.xml" in the listing of "Maps". A
        /// path with no "/" makes Substring get a length of -1, which throws.
        /// </summary>
        public bool FileExists(string filePath)
        {
            var directoryName = filePath.Substring(0, filePath.LastIndexOf("/"));
            var fileName = filePath.Substring(filePath.LastIndexOf("/") + 1);
            return _assetManager.List(directoryName).Contains(fileName);
        }

        public List<string> GetFilesPathsInFolder(string folderName)
        {
            // Drops the last character, so the caller passes a trailing separator: "Levels/" lists
            // "Levels". Only entries containing a dot are kept, which treats them as files, and
            // each entry is combined with the original folderName.
            var folder = folderName.Substring(0, folderName.Length - 1);
            return _assetManager.List(folder).Where(x => x.Contains(".")).ToArray().Select(
                x => Path.Combine(folderName, x)).ToList();
        }

        public byte[] GetFileBytes(string path, string fileName)
        {
            var pathToFile = Path.Combine(path, fileName);
            return GetFileBytes(pathToFile);
        }

        public byte[] GetFileBytes(string pathToFile)
        {
            // Removes an "Assets" prefix plus separator, because AssetManager paths start below
            // that folder: "Assets/Sounds/x.wav" opens "Sounds/x.wav".
            pathToFile = pathToFile.Replace(string.Format("Assets{0}", Path.DirectorySeparatorChar), string.Empty);
            var streamAux = _assetManager.Open(pathToFile);
            byte[] returnVal = null;
            using (var streamReader = new StreamReader(streamAux))
            {
                using (var ms = new MemoryStream())
                {
                    // Copies the raw stream into memory, and disposing the reader closes the asset
                    // stream.
                    streamReader.BaseStream.CopyTo(ms);
                    returnVal = ms.ToArray();
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Hands the open asset stream to the caller, who must dispose it.
        /// </summary>
        public Stream GetFileStream(string fileName, DataFolders folder)
        {
            var inputStream = _assetManager.Open(fileName);
            return inputStream;
        }

        public XDocument GetXmlFile(string fileName, DataFolders folder)
        {
            XDocument xmlFile = XDocument.Load(_assetManager.Open(fileName));
            return xmlFile;
        }

        public XElement GetXmlFile2(string fileName, DataFolders folder)
        {
            XElement xmlFile = XElement.Load(_assetManager.Open(fileName));
            return xmlFile;
        }

        /// <summary>
        /// Reads until ReadLine returns null, so an empty asset yields an empty list. Lines come
        /// back without their line terminators.
        /// </summary>
        public List<string> GetTextFile(string path)
        {
            List<string> lines = new List<string>();
            TextReader tr = new StreamReader(_assetManager.Open(path));
            var line = string.Empty;
            while ((line = tr.ReadLine()) != null)
            {
                lines.Add(line);
            }
            return lines;
        }
    }
}
