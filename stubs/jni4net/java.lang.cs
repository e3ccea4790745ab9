// Stand-in for the jni4net runtime's java.lang proxies (jni4net is not served and no JVM runs here):
// only the members the MimeVio proxies use.
using net.sf.jni4net.jni;

namespace java.lang
{
    public class Object : IJvmProxy
    {
        protected Object(JNIEnv env)
        {
            Env = env;
        }

        public JNIEnv Env { get; }
    }

    public class Class
    {
    }
}
