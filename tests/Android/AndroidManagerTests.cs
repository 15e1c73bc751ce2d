/*
 * Round-trips AndroidManager's saves. A configuration and a local profile written by one manager
 * must read back with the same values. A data folder where nothing was saved must read back as
 * null for both. Each test gets a new temporary folder, set in the constructor and deleted again
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MideRo.FileManager;
using MideRo.Logics;
using MideRo.Phone.Android;
using MideRo.World;
using Xunit;

namespace MideRo.Tests.Android
{
    /// <summary>
    /// LocalApplicationData is pointed at a folder of the test's own (XDG_DATA_HOME).
    /// </summary>
    public class AndroidManagerTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can restore it; if the variable was unset this is null, and Dispose then
        /// removes the variable again.
        /// </summary>
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;
        private readonly AndroidManager _manager = new AndroidManager();

        public AndroidManagerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Directory.Delete(_dataHome, true);
        }

        [Fact]
        public void SavedConfigurationAndProfileAreLoadedBack()
        {
            var conf = new Configuration { QualityLevel = 2, SoundLevel = 7, Language = 1, ConserveBattery = true };
            _manager.SaveConfiguration(conf);
            _manager.SaveLocalProfileInformation(new ProfileInformationLocal
            {
                CurrentLevelId = 4,
                DiamondsPerLevel = new Dictionary<LevelEnum, int> { { LevelEnum.RockyPassage, 30 } }
            });

            Assert.Equal(conf, _manager.LoadConfiguration());
            var profile = _manager.LoadLocalProfileInformation();
            Assert.Equal(4, profile.CurrentLevelId);
            Assert.Equal(30, profile.DiamondsPerLevel[LevelEnum.RockyPassage]);
        }

        [Fact]
        public void NothingSavedLoadsAsNull()
        {
            // The temporary folder is new for each test, so nothing has been saved in it yet.
            Assert.Null(_manager.LoadConfiguration());
            Assert.Null(_manager.LoadLocalProfileInformation());
        }
    }
}
