// Device stand-in for Unity's Java bridge (AndroidJavaClass/AndroidJavaObject), written for this
// project: there is no Android device, so a call with no answer is logged, a string answer is a stable
// per-device value named after the call, and an object answer is a blank Java object.
using System;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        protected readonly string className;

        public AndroidJavaObject(string className, params object[] args) { this.className = className; }

        /// <summary>A call with no answer: the device logs what it was handed (a share sheet's image and text).</summary>
        public void CallStatic(string method, params object[] args)
        {
            Debug.Log("Android " + className + "." + method + ": " + string.Join(" | ", args));
        }

        public T CallStatic<T>(string method, params object[] args)
        {
            return Answer<T>(method);
        }

        public T GetStatic<T>(string field) { return Answer<T>(field); }

        T Answer<T>(string member)
        {
            if (typeof(T) == typeof(string))
                return (T)(object)(SystemInfo.deviceUniqueIdentifier + "-" + member);
            if (typeof(AndroidJavaObject).IsAssignableFrom(typeof(T)))
                return (T)(object)new AndroidJavaObject(className + "." + member);
            return default(T);
        }

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
