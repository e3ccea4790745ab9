using java.lang;
using net.sf.jni4net.attributes;

namespace MimeVio
{
    public class MimeVioCallbacks_
    {
        public static global::java.lang.Class _class { get { return __MimeVioCallbacks.staticClass; } }
    }
}
