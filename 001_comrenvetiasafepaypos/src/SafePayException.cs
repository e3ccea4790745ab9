/*
 * Exception that carries a driver exit code. SafePayUPOS raises it when a raw call returns
 * non-zero, and the code is kept and exposed through ExitCode.
 */
using System;
namespace com.renvetia.safepay.pos {
[Serializable()]
public class SafePayException : Exception
{

	public static int EXIT_CODE_INVALID_VALUE = 0x4;
	public static int EXIT_CODE_NO_CERTIFICATE = 0x6;
	private int exitcode;

	public SafePayException():base()
	{
	}
	public SafePayException(string message):base(message)
	{
	}
	public SafePayException(string message, Exception inner):base(message, inner)
	{
	}
	
	protected SafePayException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context):base(info, context)
	{
		this.exitcode = info.GetInt32("exitcode");
	}

	public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("exitcode", this.exitcode);
	}
	
	/// <summary>
	/// Negative codes are shown in hex and others in decimal: -1 gives "API exit code: ffffffff",
	/// and 4 gives "API exit code: 4".
	/// </summary>
	public SafePayException(int code):base(code<0 ? String.Format("API exit code: {0:x}",code) : String.Format("API exit code: {0}",code))
	{
		this.exitcode = code;
	}

	public int ExitCode {
		get {
			return this.exitcode;
		}
	}
}
}
