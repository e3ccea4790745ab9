// Stand-in for the jni4net runtime's converters (jni4net is not served and no JVM runs here): only the members
// the MimeVio proxies call. A reference is a GC handle to the object it stands for, held in the current LocalFrame.
using System;
using System.Runtime.InteropServices;
using net.sf.jni4net.jni;

namespace net.sf.jni4net.utils
{
    public struct JniLocalHandle
    {
        internal IntPtr handle;
    }

    public interface IConstructionHelper
    {
        IJvmProxy CreateProxy(JNIEnv env);
    }

    public static class Convertor
    {
        public static Value ParPrimC2J(int value)
        {
            return new Value { _int = value };
        }

        public static Value ParStrongC2Jp<TRes>(JNIEnv env, TRes obj)
        {
            return new Value { _object = env.NewLocalRef(obj) };
        }

        public static Value ParStrongC2JString(JNIEnv env, string obj)
        {
            return new Value { _object = env.NewLocalRef(obj) };
        }

        public static Value ParArrayStrongC2Jp<TRes, TElem>(JNIEnv env, TRes array)
        {
            return new Value { _object = env.NewLocalRef(array) };
        }

        public static TRes FullJ2C<TRes>(JNIEnv env, JniLocalHandle obj)
        {
            return (TRes)Target(obj);
        }

        public static TRes StrongJp2C<TRes>(JNIEnv env, JniLocalHandle obj)
        {
            return (TRes)Target(obj);
        }

        public static string StrongJ2CString(JNIEnv env, JniLocalHandle obj)
        {
            return (string)Target(obj);
        }

        public static TRes ArrayStrongJp2C<TRes, TElem>(JNIEnv env, JniLocalHandle obj)
        {
            return (TRes)Target(obj);
        }

        private static object Target(JniLocalHandle obj)
        {
            return obj.handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(obj.handle).Target;
        }
    }
}
