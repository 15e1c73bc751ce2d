/*
 * Exercises AndroidFileSystemHelper on real files. The constructor writes one level file and an
 * empty Levels subfolder into a folder under Assets in the test output, then gives the helper the
 * asset manager of Application.Context. Dispose deletes that folder with everything in it.
 */
using System;
using System.IO;
using Android.App;
using MideRo.Phone;
using MideRo.Phone.Android;
using Xunit;

namespace MideRo.Tests.Android
{
    public class AndroidFileSystemHelperTests : IDisposable
    {
        private const string Folder = "AndroidFileSystemHelperTests";
        private readonly string _path = Path.Combine(AppContext.BaseDirectory, "Assets", Folder);
        private readonly AndroidFileSystemHelper _helper = new AndroidFileSystemHelper();

        public AndroidFileSystemHelperTests()
        {
            Directory.CreateDirectory(Path.Combine(_path, "Levels"));
            File.WriteAllText(Path.Combine(_path, "l1.xml"), "<level id=\"1\" />");
            _helper.SetAssetManager(Application.Context.Assets);
        }

        public void Dispose()
        {
            Directory.Delete(_path, true);
        }

        [Fact]
        public void ALevelAssetIsFoundAndRead()
        {
            Assert.True(_helper.FileExists(Folder + "/l1.xml"));
            Assert.False(_helper.FileExists(Folder + "/l2.xml"));
            // The id attribute written in the constructor, "1", comes back from the parsed file.
            Assert.Equal("1", (string)_helper.GetXmlFile2(Folder + "/l1.xml", DataFolders.DataLevel).Attribute("id"));
        }

        [Fact]
        public void FilesInAFolderAreListedWithoutItsSubfoldersAndJoinedToIt()
        {
            // The Levels subfolder is skipped, and the one file is named by the folder's path
            // followed by its own name.
            Assert.Equal(new[] { Folder + "/l1.xml" }, _helper.GetFilesPathsInFolder(Folder + "/"));
        }
    }
}
