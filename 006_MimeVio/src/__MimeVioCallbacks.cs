/*
 * Bridges the MimeVioCallbacks interface between the CLR and a Java class through jni4net, in both
 * directions. For CLR-to-Java calls, each public handle method reuses a method ID cached by
 * InitJNI, converts its single argument into a JNI value inside a local reference frame, and
 * invokes the matching Java void method. For Java-to-CLR calls, __Init lists native bindings;
 * their numbered static methods resolve the receiving Java object to its CLR implementation,
 * convert the argument back and call the interface method. ContructionHelper creates proxy
 * instances, and InitJNI must have run before any proxy call.
 */
using System;
using net.sf.jni4net.attributes;
using net.sf.jni4net.jni;
using net.sf.jni4net.utils;
using java.lang;
using System.Collections.Generic;

namespace MimeVio
{
	/// <summary>
	/// Ties this proxy to the MimeVioCallbacks interface and to MimeVioCallbacks_ in both the
	/// Java-proxy and CLR-wrapper roles, which is how jni4net associates it with those types.
	/// </summary>
	[JavaProxy(typeof(MimeVioCallbacks), typeof(MimeVioCallbacks_))]
	[ClrWrapper(typeof(MimeVioCallbacks), typeof(MimeVioCallbacks_))]
	internal sealed class __MimeVioCallbacks : global::java.lang.Object, MimeVioCallbacks
	{
				
		/// <summary>
		/// Java class object of the proxied interface, stored by InitJNI and used to look up every
		/// method ID below.
		/// </summary>
		internal static global::java.lang.Class staticClass;
		/// <summary>
		/// Cached JNI method IDs, one per interface method, each assigned only in InitJNI. The
		/// public proxy methods read them without checking, so they must be set before any call.
		/// </summary>
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleCollectCallback0;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleInventoryCallback1;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleTicketOKCallback2;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleErrorCallback3;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleUrgentMessage4;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleTotalsCallback5;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleCSWSCallback6;
		internal static global::net.sf.jni4net.jni.MethodId j4n_handleButtonPressed7;
		
		/// <summary>
		/// Private, so instances come from ContructionHelper.CreateProxy inside this class.
		/// </summary>
		private __MimeVioCallbacks(global::net.sf.jni4net.jni.JNIEnv @__env) : 
				base(@__env)
		{
		}
		
		/// <summary>
		/// Resolves each Java method ID by name and JNI descriptor against the given class. Each
		/// descriptor must match the Java method exactly. For example, "(I)V" is one int parameter
		/// with a void return, "([Lmimevio/Denomination;)V" is one array of mimevio.Denomination,
		/// and "(Ljava/lang/String;)V" is one java.lang.String. Changing a Java signature without
		/// updating the string here breaks the lookup.
		/// </summary>
		private static void InitJNI(global::net.sf.jni4net.jni.JNIEnv @__env, global::java.lang.Class @__class)
		{
			global::MimeVio.__MimeVioCallbacks.staticClass = @__class;
			global::MimeVio.__MimeVioCallbacks.j4n_handleCollectCallback0 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleCollectCallback", "(I)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleInventoryCallback1 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleInventoryCallback", "([Lmimevio/Denomination;)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleTicketOKCallback2 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleTicketOKCallback", "(Lmimevio/Ticket;)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleErrorCallback3 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleErrorCallback", "(Lmimevio/Message;)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleUrgentMessage4 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleUrgentMessage", "(Ljava/lang/String;)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleTotalsCallback5 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleTotalsCallback", "(Lmimevio/Total;)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleCSWSCallback6 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleCSWSCallback", "(Ljava/lang/String;)V");
			global::MimeVio.__MimeVioCallbacks.j4n_handleButtonPressed7 = @__env.GetMethodID(global::MimeVio.__MimeVioCallbacks.staticClass, "handleButtonPressed", "(I)V");
		}
		
		/// <summary>
		/// Forwards the call to the Java object. It pushes a local reference frame with room for 12
		/// references, packs the int as a primitive JNI value and calls the cached void method.
		/// Disposing the frame at the end of the using block releases any local references created
		/// during the call.
		/// </summary>
		public void handleCollectCallback(int amount)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleCollectCallback0;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParPrimC2J(amount);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		/// <summary>
		/// Follows the same pattern as handleCollectCallback, but the CLR array has to become a
		/// Java array of Denomination objects. That conversion needs the environment to create
		/// Java-side references, which live in the local frame and are freed when it closes.
		/// </summary>
		public void handleInventoryCallback(global::MimeVio.Denomination[] inventory)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleInventoryCallback1;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParArrayStrongC2Jp<global::MimeVio.Denomination[], global::MimeVio.Denomination>(@env, inventory);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		/// <summary>
		/// Wraps the CLR Ticket as a Java object reference before the call; Message and Total in
		/// the two methods below follow the same route.
		/// </summary>
		public void handleTicketOKCallback(global::MimeVio.Ticket ticket)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleTicketOKCallback2;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParStrongC2Jp<global::MimeVio.Ticket>(@env, ticket);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		public void handleErrorCallback(global::MimeVio.Message status)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleErrorCallback3;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParStrongC2Jp<global::MimeVio.Message>(@env, status);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		/// <summary>
		/// Converts the CLR string into a java.lang.String reference for the call;
		/// handleCSWSCallback uses the same conversion for its string argument.
		/// </summary>
		public void handleUrgentMessage(string msg)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleUrgentMessage4;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParStrongC2JString(@env, msg);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		public void handleTotalsCallback(global::MimeVio.Total t)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleTotalsCallback5;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParStrongC2Jp<global::MimeVio.Total>(@env, t);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		public void handleCSWSCallback(string json)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleCSWSCallback6;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParStrongC2JString(@env, json);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		/// <summary>
		/// Passes the button number through unchanged as a JNI int, like handleCollectCallback.
		/// </summary>
		public void handleButtonPressed(int button)
		{
			global::net.sf.jni4net.jni.JNIEnv env = this.Env;
			using (new global::net.sf.jni4net.jni.LocalFrame(env, 12))
			{
				global::net.sf.jni4net.jni.JNIEnv @__env = env;
				global::MimeVio.__MimeVioCallbacks @__obj = this;
				global::net.sf.jni4net.jni.MethodId @__method = global::MimeVio.__MimeVioCallbacks.j4n_handleButtonPressed7;
				global::net.sf.jni4net.jni.Value[] @__args = new global::net.sf.jni4net.jni.Value[1];
				@__args[0] = global::net.sf.jni4net.utils.Convertor.ParPrimC2J(button);
				@__env.CallVoidMethod(@__obj, @__method, @__args);
			}
		}
		
		/// <summary>
		/// Builds the native method table for the Java side. Each entry pairs a Java method name
		/// and descriptor with the numbered static method in this class that serves it. The
		/// descriptor here must equal the one in InitJNI, and the third argument must match a
		/// static method name exactly, so renaming either breaks the binding.
		/// </summary>
		private static global::System.Collections.Generic.List<global::net.sf.jni4net.jni.JNINativeMethod> __Init(global::net.sf.jni4net.jni.JNIEnv @__env, java.lang.Class @__class)
		{
			global::System.Type @__type = typeof(__MimeVioCallbacks);
			global::System.Collections.Generic.List<global::net.sf.jni4net.jni.JNINativeMethod> peers = new System.Collections.Generic.List<global::net.sf.jni4net.jni.JNINativeMethod>();
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleCollectCallback", "handleCollectCallback0", "(I)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleInventoryCallback", "handleInventoryCallback1", "([Lmimevio/Denomination;)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleTicketOKCallback", "handleTicketOKCallback2", "(Lmimevio/Ticket;)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleErrorCallback", "handleErrorCallback3", "(Lmimevio/Message;)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleUrgentMessage", "handleUrgentMessage4", "(Ljava/lang/String;)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleTotalsCallback", "handleTotalsCallback5", "(Lmimevio/Total;)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleCSWSCallback", "handleCSWSCallback6", "(Ljava/lang/String;)V"));
			peers.Add(global::net.sf.jni4net.jni.JNINativeMethod.Create(@__type, "handleButtonPressed", "handleButtonPressed7", "(I)V"));
			return peers;
		}
		
		/// <summary>
		/// Entry point when Java calls handleCollectCallback natively. It wraps the raw environment
		/// pointer, resolves the receiving Java object to its CLR MimeVioCallbacks implementation
		/// with FullJ2C, and calls the interface method with the int, which needs no conversion.
		/// </summary>
		private static void handleCollectCallback0(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, int amount)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleCollectCallback(amount);
			}
			catch (global::System.Exception e)
			{
				// Any CLR exception is passed back to Java through ThrowExisting instead of being
				// allowed to unwind across the native call boundary.
				@__env.ThrowExisting(e);
			}
		}
		
		/// <summary>
		/// Converts the incoming Java array handle to a CLR Denomination array before dispatching
		/// to the implementation.
		/// </summary>
		private static void handleInventoryCallback1(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, global::net.sf.jni4net.utils.JniLocalHandle inventory)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleInventoryCallback(global::net.sf.jni4net.utils.Convertor.ArrayStrongJp2C<global::MimeVio.Denomination[], global::MimeVio.Denomination>(@__env, inventory));
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		/// <summary>
		/// Converts the Java Ticket reference to its CLR type; the Message, Total and string
		/// variants below differ only in the conversion call.
		/// </summary>
		private static void handleTicketOKCallback2(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, global::net.sf.jni4net.utils.JniLocalHandle ticket)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleTicketOKCallback(global::net.sf.jni4net.utils.Convertor.StrongJp2C<global::MimeVio.Ticket>(@__env, ticket));
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		private static void handleErrorCallback3(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, global::net.sf.jni4net.utils.JniLocalHandle status)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleErrorCallback(global::net.sf.jni4net.utils.Convertor.StrongJp2C<global::MimeVio.Message>(@__env, status));
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		/// <summary>
		/// Strings arrive as a java.lang.String handle and are turned into a CLR string with
		/// StrongJ2CString.
		/// </summary>
		private static void handleUrgentMessage4(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, global::net.sf.jni4net.utils.JniLocalHandle msg)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleUrgentMessage(global::net.sf.jni4net.utils.Convertor.StrongJ2CString(@__env, msg));
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		private static void handleTotalsCallback5(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, global::net.sf.jni4net.utils.JniLocalHandle t)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleTotalsCallback(global::net.sf.jni4net.utils.Convertor.StrongJp2C<global::MimeVio.Total>(@__env, t));
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		private static void handleCSWSCallback6(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, global::net.sf.jni4net.utils.JniLocalHandle json)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleCSWSCallback(global::net.sf.jni4net.utils.Convertor.StrongJ2CString(@__env, json));
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		/// <summary>
		/// Last binding in the table; as in handleCollectCallback0, the int argument is used as is.
		/// </summary>
		private static void handleButtonPressed7(global::System.IntPtr __envp, global::net.sf.jni4net.utils.JniLocalHandle @__obj, int button)
		{
			global::net.sf.jni4net.jni.JNIEnv @__env = global::net.sf.jni4net.jni.JNIEnv.Wrap(__envp);
			try
			{
				global::MimeVio.MimeVioCallbacks @this = global::net.sf.jni4net.utils.Convertor.FullJ2C<global::MimeVio.MimeVioCallbacks>(@__env, @__obj);
				@this.handleButtonPressed(button);
			}
			catch (global::System.Exception e)
			{
				@__env.ThrowExisting(e);
			}
		}
		
		/// <summary>
		/// Construction helper that produces a proxy bound to a given environment, which is needed
		/// because the proxy constructor is private.
		/// </summary>
		internal sealed class ContructionHelper : global::net.sf.jni4net.utils.IConstructionHelper
		{
		
			public global::net.sf.jni4net.jni.IJvmProxy CreateProxy(global::net.sf.jni4net.jni.JNIEnv @__env)
			{
				return new global::MimeVio.__MimeVioCallbacks(@__env);
			}
		}
	}
}
