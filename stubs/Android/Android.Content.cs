// Stand-in: Android.Content (with .PM and .Res), the members that the game calls. The app's assets are the files
// under "Assets" beside the running program (the output copy of 003_MideRo/Assets); shared preferences are kept in
// memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.Res;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0
    }

    public class Intent : Java.Lang.Object
    {
    }

    public class ContentResolver : Java.Lang.Object
    {
    }

    public class Context : Java.Lang.Object
    {
        private static readonly AssetManager _assets = new AssetManager(Path.Combine(AppContext.BaseDirectory, "Assets"));
        private static readonly Dictionary<string, SharedPreferences> _preferences = new Dictionary<string, SharedPreferences>();

        public AssetManager Assets => _assets;

        public Context ApplicationContext => Application.Context;

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Resources Resources { get; } = new Resources();

        public string PackageName => GetType().Assembly.GetName().Name;

        public SharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (_preferences)
            {
                if (!_preferences.TryGetValue(name, out var preferences))
                {
                    preferences = new SharedPreferences();
                    _preferences.Add(name, preferences);
                }
                return preferences;
            }
        }
    }

    public class SharedPreferences : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool GetBoolean(string key, bool defValue)
        {
            lock (_values)
            {
                return _values.TryGetValue(key, out var value) ? (bool)value : defValue;
            }
        }

        public string GetString(string key, string defValue)
        {
            lock (_values)
            {
                return _values.TryGetValue(key, out var value) ? (string)value : defValue;
            }
        }

        public Editor Edit()
        {
            return new Editor(this);
        }

        /// <summary>
        /// Collects changes; Commit writes them.
        /// </summary>
        public class Editor : Java.Lang.Object
        {
            private readonly SharedPreferences _preferences;
            private readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

            internal Editor(SharedPreferences preferences)
            {
                _preferences = preferences;
            }

            public Editor PutBoolean(string key, bool value)
            {
                _changes[key] = value;
                return this;
            }

            public Editor PutString(string key, string value)
            {
                _changes[key] = value;
                return this;
            }

            public bool Commit()
            {
                lock (_preferences._values)
                {
                    foreach (var change in _changes)
                    {
                        _preferences._values[change.Key] = change.Value;
                    }
                }
                return true;
            }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Keyboard = 0x10,
        KeyboardHidden = 0x20,
        Orientation = 0x80,
        ScreenSize = 0x400
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// Lists and opens the app's assets: the files under its root folder, by paths relative to it.
    /// </summary>
    public class AssetManager : Java.Lang.Object
    {
        private readonly string _root;

        internal AssetManager(string root)
        {
            _root = root;
        }

        /// <summary>
        /// The names of the files and folders in a folder, sorted; none for a folder that does not exist.
        /// </summary>
        public string[] List(string path)
        {
            var folder = Path.Combine(_root, path);
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(_root, fileName));
        }
    }

    public class Resources : Java.Lang.Object
    {
        /// <summary>
        /// This host packs no resources (drawables and the like), so there is none to find: 0 is Android's answer
        /// for a name that it does not know.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return 0;
        }
    }
}
