// Stand-in: Java.Lang.Object and Android.Runtime.IJavaObject, as the game uses them (no Java runs here).
using System;

namespace Android.Runtime
{
    /// <summary>
    /// A .NET object that stands for a Java one.
    /// </summary>
    public interface IJavaObject : IDisposable
    {
    }
}

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
        /// <summary>
        /// On a phone this lets go of the Java peer; here there is none.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
