// Stand-in for the jni4net runtime's proxy attributes (jni4net is not served): only the ones the MimeVio proxies carry.
using System;

namespace net.sf.jni4net.attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JavaProxyAttribute : Attribute
    {
        public JavaProxyAttribute(Type interfaceType, Type staticType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ClrWrapperAttribute : Attribute
    {
        public ClrWrapperAttribute(Type interfaceType, Type staticType)
        {
        }
    }
}
