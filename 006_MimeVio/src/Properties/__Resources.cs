namespace MimeVio.Properties
{
	[global::net.sf.jni4net.attributes.JavaProxy(typeof(global::MimeVio.Properties.Resources), typeof(global::MimeVio.Properties.Resources_))]
	internal static class __Resources
	{
		internal static global::java.lang.Class staticClass;
		
		private static void InitJNI(global::net.sf.jni4net.jni.JNIEnv @__env, global::java.lang.Class @__class)
		{
			global::MimeVio.Properties.__Resources.staticClass = @__class;
		}
	}
}
