namespace MimeVio
{
	[global::net.sf.jni4net.attributes.JavaProxy(typeof(global::MimeVio.Ticket), typeof(global::MimeVio.Ticket_))]
	internal static class __Ticket
	{
		internal static global::java.lang.Class staticClass;
		
		private static void InitJNI(global::net.sf.jni4net.jni.JNIEnv @__env, global::java.lang.Class @__class)
		{
			global::MimeVio.__Ticket.staticClass = @__class;
		}
	}
}
