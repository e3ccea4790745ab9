// Stand-in for the jni4net runtime's JNI layer (jni4net is not served and no JVM runs here): only the members
// the MimeVio proxies call. References are GC handles to the objects they stand for; what needs the Java
// virtual machine itself (method ids, calls into Java) reports that none runs here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using java.lang;

namespace net.sf.jni4net.jni
{
    public interface IJvmProxy
    {
    }

    public sealed class MethodId
    {
    }

    public struct Value
    {
        internal int _int;
        internal IntPtr _object;
    }

    public sealed class JNINativeMethod
    {
        internal string Name;
        internal string Signature;
        internal MethodInfo Method;

        public static JNINativeMethod Create(Type type, string methodName, string clrMethodName, string signature)
        {
            MethodInfo method = type.GetMethod(clrMethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                throw new MissingMethodException(type.FullName, clrMethodName);
            }
            return new JNINativeMethod { Name = methodName, Signature = signature, Method = method };
        }
    }

    public sealed class LocalFrame : IDisposable
    {
        private readonly JNIEnv env;

        public LocalFrame(JNIEnv env, int capacity)
        {
            this.env = env;
            env.frames.Push(new List<GCHandle>(capacity));
        }

        public void Dispose()
        {
            foreach (GCHandle handle in env.frames.Pop())
            {
                handle.Free();
            }
        }
    }

    public sealed class JNIEnv
    {
        private static readonly ConcurrentDictionary<IntPtr, JNIEnv> envs = new ConcurrentDictionary<IntPtr, JNIEnv>();

        internal readonly Stack<List<GCHandle>> frames = new Stack<List<GCHandle>>();

        public static JNIEnv Wrap(IntPtr envp)
        {
            return envs.GetOrAdd(envp, p => new JNIEnv());
        }

        internal IntPtr NewLocalRef(object obj)
        {
            if (obj == null)
            {
                return IntPtr.Zero;
            }
            GCHandle handle = GCHandle.Alloc(obj);
            if (frames.Count > 0)
            {
                frames.Peek().Add(handle);
            }
            return GCHandle.ToIntPtr(handle);
        }

        public MethodId GetMethodID(Class clazz, string name, string signature)
        {
            throw new InvalidOperationException("No Java virtual machine runs here: no method " + name + signature + ".");
        }

        public void CallVoidMethod(IJvmProxy obj, MethodId method, Value[] args)
        {
            throw new InvalidOperationException("No Java virtual machine runs here to call into.");
        }

        public void ThrowExisting(System.Exception e)
        {
            // With no Java caller to take it as its pending exception, it goes back to the caller here.
            ExceptionDispatchInfo.Capture(e).Throw();
        }
    }
}
