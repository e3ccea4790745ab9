/*
 * Wraps the native CCC driver for the two concrete API classes. It declares every driver entry
 * point, exposes protocol and logging control, and routes native callbacks back into managed
 * handlers. The subclasses call the protected static externs directly, so all driver traffic
 * passes through the declarations here. Native code holds function pointers to static delegates
 * and a GCHandle to the handler object, and these must stay alive for as long as the driver may
 * call back. Calling the registration methods again replaces the log and event handlers.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace com.renvetia.safepay.pos {
public abstract class SafePayCommon
{
	/// <summary>
	/// Signature the driver calls for each event: an event id, a pointer to its payload, and the
	/// param value given at registration, which here carries a GCHandle.
	/// </summary>
	private delegate void CCC_EventHandlerFunc(UInt16 event_id, IntPtr data, IntPtr param);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern int CCC_RegisterEventHandler(CCC_EventHandlerFunc handler,byte evmask, IntPtr param);

	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern int CCC_ProtocolSelect(string conn_str);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern int CCC_ProtocolStartV(short major, short minor);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern int CCC_ProtocolStop();

	private delegate void CCC_LogHandlerFunc(string msg);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern void CCC_LogCallback(byte level, CCC_LogHandlerFunc handler);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern void CCC_LoggingStart(byte level,string logfile);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	static extern void CCC_LoggingStop();

	// Standard SP API
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_Open(string oper,string datetime);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_Close();
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_BeginDeposit(string currency);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_Deposit(out int amount, StringBuilder cash_cnt, StringBuilder currency);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_GetDeposit(out int amount, byte trans_type, StringBuilder cash_cnt, StringBuilder currency);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_EndDeposit();
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_Dispense(ref int amount, byte trans_type, StringBuilder cash_cnt, StringBuilder currency);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_SimulateDispense(ref int amount, StringBuilder cash_cnt, StringBuilder currency);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_Status(out int status);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_FullStatus(out int fullstatus);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_EmptyStatus(out int emptystatus);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_Check();
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_Message(StringBuilder buf);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_OpenCover(byte cover_id);
	
	// Extensions
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_NoteTransfer(short dump_mode);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int SP_ReleaseCassette(byte cassette_loc);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_GetCurrencyInfo(StringBuilder currency_support, StringBuilder currency_accept);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_GetCurrencyUnitInfo(StringBuilder currency, StringBuilder unit_support, StringBuilder unit_accept);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_GetCashCount(String currency, StringBuilder cash_cnt);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_GetInventoryList(StringBuilder inventory);
	[DllImport("CCC.dll",CharSet=CharSet.Ansi)]
	protected static extern int CCC_ForceNoteAs(UInt32 value);
	/// <summary>
	/// All Raw overloads share the CCC_RAW entry point and differ only in how data is marshalled:
	/// no buffer, a byte, short or int by reference, or a StringBuilder buffer. With CharSet.Ansi
	/// the op character reaches native code as a single byte.
	/// </summary>
	[DllImport("CCC.dll",EntryPoint="CCC_RAW",CharSet=CharSet.Ansi)]
	protected static extern int Raw(char op, UInt16 idx, IntPtr data, short len);
	[DllImport("CCC.dll",EntryPoint="CCC_RAW",CharSet=CharSet.Ansi)]
	protected static extern int Raw(char op, UInt16 idx, ref byte data, short len);
	[DllImport("CCC.dll",EntryPoint="CCC_RAW",CharSet=CharSet.Ansi)]
	protected static extern int Raw(char op, UInt16 idx, ref short data, short len);
	[DllImport("CCC.dll",EntryPoint="CCC_RAW",CharSet=CharSet.Ansi)]
	protected static extern int Raw(char op, UInt16 idx, ref int data, short len);
	[DllImport("CCC.dll",EntryPoint="CCC_RAW",CharSet=CharSet.Ansi)]
	protected static extern int Raw(char op, UInt16 idx, StringBuilder data, short len);

	/// <summary>
	/// Handle to the current event listener, kept per instance; its IntPtr form is the param the
	/// driver passes back to EventHandlerFunc.
	/// </summary>
	private GCHandle gchEve = new GCHandle(); 
	/// <summary>
	/// Handle to the current logger, which the static log delegate reads on every message; because
	/// it is static, one logger serves all instances.
	/// </summary>
	private static GCHandle gchLog = new GCHandle();
	/// <summary>
	/// Assembly location and version, sent to a newly set logger as its first message.
	/// </summary>
	private StringBuilder assinfo;
	
	/**
	 * Constructor.
	 */
	public SafePayCommon()
	{
		// The text is the assembly path, a space, and the version in square brackets.
		Assembly ass = Assembly.GetExecutingAssembly();
		assinfo = new StringBuilder(ass.Location);
		assinfo.Append(" [").Append(ass.GetName().Version.ToString()).Append("]");
	}
	
	/**
	 * Select protocol to use. Call before ProtocolStart().
	 */ 
	public int ProtocolSelect(string conn_str)
	{
		return CCC_ProtocolSelect(conn_str);
	} 

	/**
	 * Start protocol.
	 */
	public int ProtocolStart() 
	{
		// Always starts with major 2 and minor 3; callers cannot choose other values.
		return CCC_ProtocolStartV(2,3);
	} 

	/**
	 * Stop protocol.
	 */
	public int ProtocolStop() 
	{
		return CCC_ProtocolStop();
	} 

	/**
	 * Start the logging.
	 */
	public void LoggingStart(byte level, string logfile) 
	{
		CCC_LoggingStart(level,logfile);
	} 

	/**
	 * Stop the logging.
	 */
	public void LoggingStop() 
	{
		CCC_LoggingStop();
	} 

	/**
	 * Set a log callback handler.
	 */
	private static CCC_LogHandlerFunc logh_f = null;
	/// <summary>
	/// The delegate is kept in the static logh_f so the garbage collector does not collect it while
	/// native code holds its pointer. It reads gchLog at call time rather than capturing the
	/// handler.
	/// </summary>
	public void LogCallback(byte level, SafePayLogger handler) 
	{
		GCHandle gch_old = gchLog;
		if (handler!=null) {
			if (level > 0) {
				// With a non-zero level, the logger first receives assinfo directly from managed
				// code.
				handler.handleLog(assinfo.ToString());									// CSharp
			}
			gchLog = GCHandle.Alloc(handler);
			logh_f = delegate(string msg)
				{
					// Exceptions thrown by the logger are swallowed, so they never propagate into
					// the native caller.
					try
					{
						((SafePayLogger)gchLog.Target).handleLog(msg);
					}
					catch(Exception)
					{
					}
				};
			CCC_LogCallback(level, logh_f);
		}
		else {
			CCC_LogCallback(level,null);
			gchLog = new GCHandle();
		}
		// The old handle is freed only after the driver has been given the new callback or null,
		// so a message arriving in between still finds a live target.
		if (gch_old.IsAllocated) {
			gch_old.Free();
		}
	} 

	/**
	 * Register an event handler.
	 */
	private static CCC_EventHandlerFunc evh_f = null;
	/// <summary>
	/// Frees the previous listener handle, allocates a new one, and re-registers the same static
	/// delegate with that handle as param; a null handler registers no delegate, so no event
	/// arrives. evMask is cast to byte, so only its low eight bits reach the driver.
	/// </summary>
	public int RegisterEventHandler(SafePayListener handler, int evMask) 
	{
		if (gchEve.IsAllocated) {
			gchEve.Free();
		}
		if (handler != null) {
			gchEve = GCHandle.Alloc(handler);
		}
		// Created once and kept in a static field, so the pointer handed to native code stays
		// valid across registrations.
		if (evh_f == null) evh_f = new CCC_EventHandlerFunc(EventHandlerFunc);
		return CCC_RegisterEventHandler(handler != null ? evh_f : null,(byte)evMask,(IntPtr)gchEve);
	}

	private static void EventHandlerFunc(UInt16 event_id, IntPtr data, IntPtr param) {
		// Recovers the listener from the GCHandle passed at registration.
		SafePayListener handler = (SafePayListener)(((GCHandle)param).Target);
			// Ids 1 to 3 carry a 32-bit integer at data, and ids 4 and 5 carry an ANSI string; any
			// other id is ignored.
			switch(event_id) {
				case 1: // Device Status
					handler.handleDeviceStatus(Marshal.ReadInt32(data));
					break;
				case 2: // Deposit Amount
					handler.handleDepositAmount(Marshal.ReadInt32(data));
					break;
				case 3: // Dispense Amount
					handler.handleDispenseAmount(Marshal.ReadInt32(data));
					break;
				case 4: // Inventory List
					handler.handleInventoryList(Marshal.PtrToStringAnsi(data));
					break;
				case 5: // Urgent Message
					handler.handleUrgentMessage(Marshal.PtrToStringAnsi(data));
					break;
			}
	}
}
}
