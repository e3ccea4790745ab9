/*
 * Drives the device through the single raw driver entry point, using an op letter and an index:
 * 'C' runs a command, 'R' reads a property and 'W' writes one. Unlike SafePaySP, every non-zero
 * driver result becomes a SafePayException carrying that code. Property reads and writes are
 * overloaded by enum type, so the enum chosen sets the data width sent to the driver.
 */
using System;
using System.Text;

namespace com.renvetia.safepay.pos {
public sealed class SafePayUPOS : SafePayCommon
{
	/// <summary>
	/// These enum values are the indices sent to the driver, as are those of the property enums
	/// below, so they must not be renumbered.
	/// </summary>
	public enum Command : short
	{
		DISPENSE_CASH  = 1,
		DISPENSE_CHANGE= 2,
		READ_CASH_COUNT= 3,
		BEGIN_DEPOSIT  = 4,
		FIX_DEPOSIT    = 5,
		END_DEPOSIT    = 6,
		OPEN           = 7,
		CLOSE          = 8,
		CHECK_HEALTH   = 9,
		RELEASE_CASSETTE=10,
		RELEASE_COVER  =11,
		DUMP_CHANGE    =12,
		LATCH_CASSETTE =13,
		PAUSE_DEPOSIT  =14,
		RESUME_DEPOSIT =15,
	}

	public enum IntegerProperty : short
	{
		BYPASS_WITH_VALUE = 22,
		DEPOSIT_AMOUNT = 16,
		DEVICE_STATUS  = 12,
		DISPENSE_AMOUNT= 15,
		EMPTY_STATUS   = 28, // extension
		FULL_STATUS    = 13, // extension
	}

	public enum ShortProperty : short
	{
		DUMP_MODE      = 21,
		SELECT_CASSETTE= 19,
		TRANS_TYPE     = 24,
	}
	
	public enum  ByteProperty : short
	{
		DISCREPANCY    = 10,
		ENABLE_EVENTS  = 26,
	};

	public enum StringProperty : short
	{
		CASH_COUNT       = 9,
		CHECK_HEALTH_TEXT=14,
		CURRENCY_CASH_LIST=4,
		CURRENCY_CODE    =1,
		CURRENCY_CODE_LIST=2,
		DATE_TIME        =18,
		DEPOSIT_CASH_COUNT=7,
		DEPOSIT_CASH_LIST=6,
		DEPOSIT_CODE_LIST=3,
		DISPENSE_CASH_COUNT=8,
		EXIT_CASH_LIST   =5,
		INVENTORY_LIST   =27,
		OPERATOR_ID      =17,
	}

	/// <summary>
	/// Bit masks for testing status integers read through getProperty. Those values come back as
	/// int, so cast them to UInt32 before ANDing; e.g. a status of 0x5 ANDed with
	/// DEPOSIT_MODE_STATUS_BIT gives 0x4, which is non-zero.
	/// </summary>
	public const UInt32 NEAR_EMPTY_STATUS_MASK    = 0x49249249;
	public const UInt32 NEAR_FULL_STATUS_MASK     = 0x00055555;
	public const UInt32 EMPTY_STATUS_MASK         = 0x12492492;
	public const UInt32 FULL_STATUS_MASK          = 0x000AAAAA;
	public const UInt32 JAM_STATUS_MASK           = 0x04060000;
	public const UInt32 FULL_STATUS_BIT           = 0x00002000;
	public const UInt32 EMPTY_STATUS_BIT          = 0x00004000;
	public const UInt32 DEPOSIT_MODE_STATUS_MASK  = 0x0000000C;
	public const UInt32 DEPOSIT_MODE_STATUS_BIT   = 0x00000004;
	public const UInt32 DISPENSE_MODE_STATUS_BIT  = 0x00000002;
	public const UInt32 OPEN_MODE_STATUS_BIT      = 0x00000001;

	// Raw Interface
	public void Execute(Command command)
	{
		// Commands send no data: a null pointer and a length of zero.
		int result = Raw('C',(ushort)command,IntPtr.Zero, 0);
		if (result != 0) {
			throw new SafePayException(result);
		}
	}
	public byte getProperty(ByteProperty property)
	{
		byte value = 0;
		// Numeric properties pass a negative length that depends on width: -3 for byte, -2 for
		// short and -1 for int.
		int result = Raw('R',(ushort)property,ref value, -3);
		if (result != 0) {
			throw new SafePayException(result);
		}	
		return value;
	}
	public short getProperty(ShortProperty property)
	{
		short value = 0;
		int result = Raw('R',(ushort)property,ref value, -2);
		if (result != 0) {
			throw new SafePayException(result);
		}	
		return value;
	}
	public int getProperty(IntegerProperty property)
	{
		int value = 0;
		int result = Raw('R',(ushort)property,ref value, -1);
		if (result != 0) {
			throw new SafePayException(result);
		}	
		return value;
	}
	private const int BUFF_SIZE = 1536;
	public String getProperty(StringProperty property)
	{
		// The 1536-character capacity is passed as the length the driver may write into the
		// buffer.
		StringBuilder buf = new StringBuilder(BUFF_SIZE);
		int result = Raw('R',(ushort)property,buf,(short)buf.Capacity);
		if (result != 0) {
			throw new SafePayException(result);
		}	
		return buf.ToString();
	}

	public void setProperty(ByteProperty property, byte data)
	{
		int result = Raw('W',(ushort)property,ref data, -3);
		if (result != 0) {
			throw new SafePayException(result);
		}	
	}
	public void setProperty(ShortProperty property, short data)
	{
		int result = Raw('W',(ushort)property,ref data, -2);
		if (result != 0) {
			throw new SafePayException(result);
		}	
	}
	public void setProperty(IntegerProperty property, int data)
	{
		int result = Raw('W',(ushort)property,ref data, -1);
		if (result != 0) {
			throw new SafePayException(result);
		}	
	}
	public void setProperty(StringProperty property, String data)
	{
		// The length sent is the string's own length. A null data throws NullReferenceException at
		// data.Length before the driver is called.
		int result = Raw('W',(ushort)property,new StringBuilder(data),(short)data.Length);
		if (result != 0) {
			throw new SafePayException(result);
		}	
	}
}
}
