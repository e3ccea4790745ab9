/*
 * Exposes the standard SP calls and the vendor extensions as thin instance methods. Each forwards
 * its arguments to the matching driver function and returns the driver's code unchanged, without
 * throwing. StringBuilder arguments are output buffers the driver writes into, so callers must
 * give them enough capacity beforehand. No call order is enforced here; pairing such as
 * BeginDeposit with EndDeposit, or Open with Close, is left to the caller and the driver.
 */
using System;
using System.Text;

namespace com.renvetia.safepay.pos {
public sealed class SafePaySP : SafePayCommon
{
	/// <summary>
	/// Bits for the mask passed to RegisterEventHandler; each equals 1 shifted left by the event id
	/// it enables, e.g. 0x0010 is 1&lt;&lt;4 for the inventory list event.
	/// </summary>
	public const int EV_DEVICE_STATUS  = 0x0002;
	public const int EV_DEPOSIT_AMOUNT = 0x0004;
	public const int EV_DISPENSE_AMOUNT= 0x0008;
	public const int EV_INVENTORY_LIST = 0x0010;
	public const int EV_URGENT_MESSAGE = 0x0020;
	/// <summary>
	/// Sum of EV_DEVICE_STATUS, EV_DEPOSIT_AMOUNT and EV_URGENT_MESSAGE (0x02+0x04+0x20 = 0x26);
	/// the dispense amount and inventory list events are left out.
	/// </summary>
	public const int EV_STD_MASK       = 0x0026;

	// Begin/Open Operation
	public int Open(String oper, String datetime)
	{
		return SP_Open(oper,datetime);
	}

	// End/Close Operation
	public int Close()
	{
		return SP_Close();
	}

	// Begin Deposit Operation
	public int BeginDeposit(String currency)
	{
		return SP_BeginDeposit(currency);
	}

	// Selected Deposit Operation
	public int Deposit(out int amount, StringBuilder cash_cnt, StringBuilder currency)
	{
		// amount comes back as an out value, and the driver fills cash_cnt and currency within
		// their capacity.
		return SP_Deposit(out amount, cash_cnt, currency);
	}

	// Get Deposit Information
	public int GetDeposit(out int amount, byte trans_type, StringBuilder cash_cnt, StringBuilder currency)
	{
		return SP_GetDeposit(out amount, trans_type, cash_cnt, currency);
	}

	// End Deposit Operation
	public int EndDeposit()
	{
		return SP_EndDeposit();
	}

	// Dispense Cash/Change
	public int Dispense(ref int amount, byte trans_type, StringBuilder cash_cnt, StringBuilder currency)
	{
		// amount is passed in and may be rewritten by the driver, so read it again after the call.
		return SP_Dispense(ref amount, trans_type, cash_cnt, currency);
	}
	public int SimulateDispense(ref int amount, StringBuilder cash_cnt, StringBuilder currency)
	{
		// Same ref amount and buffer handling as Dispense, but without a transaction type.
		return SP_SimulateDispense(ref amount, cash_cnt, currency);
	}
	public int Status(out int status)
	{
		return CCC_Status(out status);
	}
	public int FullStatus(out int fullstatus)
	{
		return CCC_FullStatus(out fullstatus);
	}
	public int EmptyStatus(out int emptystatus)
	{
		return CCC_EmptyStatus(out emptystatus);
	}

	// Check Self-Diagnosis, with error code returned when the device is error
	public int Check()
	{
		return CCC_Check();
	}

	// Get an Urgent Message, returned when the device is error
	public int Message(StringBuilder buf)
	{
		return CCC_Message(buf);
	}

	// Open the Cover of Device
	public int OpenCover(byte cover_id)
	{
		return CCC_OpenCover(cover_id);
	}

	/*********************************
	 * SafePay Extensions
	 *********************************/
	// Transfer the deposited cash/check from the cash-in opening to the cassettes
	public int NoteTransfer(short dump_mode)
	{
		return SP_NoteTransfer(dump_mode);
	}

	// Release the cassttes from the device
	public int ReleaseCassette(byte cassette_loc)
	{
		return SP_ReleaseCassette(cassette_loc);
	}

	// Get a currency information
	public int GetCurrencyInfo(StringBuilder currency_support, StringBuilder currency_accept)
	{
		return CCC_GetCurrencyInfo(currency_support,currency_accept);
	}
	// Get a currency unit information
	public int GetCurrencyUnitInfo(StringBuilder currency, StringBuilder unit_support, StringBuilder unit_accept)
	{
		return CCC_GetCurrencyUnitInfo(currency,unit_support,unit_accept);
	}

	// Get a cash count information
	public int GetCashCount(String currency, StringBuilder cash_cnt)
	{
		return CCC_GetCashCount(currency, cash_cnt);
	}
	// Get an inventory list information
	public int GetInventoryList(StringBuilder inventory)
	{
		return CCC_GetInventoryList(inventory);
	}

	// Force value as Deposited note
	public int ForceNoteAs(UInt32 value)
	{
		return CCC_ForceNoteAs(value);
	}
}
}
