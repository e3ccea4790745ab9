namespace MimeVio.Properties
{
	internal static class __Resources
	{
		internal static global::java.lang.Class staticClass;
		
		private static void InitJNI(global::net.sf.jni4net.jni.JNIEnv @__env, global::java.lang.Class @__class)
		{
			global::MimeVio.Properties.__Resources.staticClass = @__class;
		}
	}
}
