/*
 * Wraps single-byte ITLlib SSP commands sent through SendCommand to query the bill validator. Each
 * method treats a null reply as a failed exchange and a reply rejected by CheckResponseStatus as a
 * device refusal, and logs both at level -1. On success, the methods that read the reply skip its
 * first data byte and log or keep the rest. ReadFirmwareInfo and ReadProtocolVersion report
 * success as a bool, RunSetupAfterAck goes on to enable_routing, and ReadDataBytes leaves its
 * result in channelBuffer.
 */
using System;
using System.IO.Ports;

namespace App.BillValidation
{
	partial class BillValidatorController
	{
		internal void RequestStatus32()
		{				
			byte logLevel = 10;
			byte[] responseBytes,tx;
			ITLlib.SSP_COMMAND infoReply;
			com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{"" });
			// The buffer is fixed at 100 bytes, so Array.Copy throws if the reply carries more
			// than 101 data bytes; a ResponseDataLength of 0 gives a negative length and also
			// throws. For example, a length of 5 copies data bytes 1 to 4 into slots 0 to 3, and
			// those four bytes are decoded as UTF-8 for the log.
			responseBytes = new byte[100];
			tx = new byte[1];
			tx [0] = 0x20;
			infoReply = SendCommand (tx, 1, null);
			if (infoReply != null) {
				if (CheckResponseStatus (infoReply)) {
				Array.Copy (infoReply.ResponseData, 1, responseBytes, 0, infoReply.ResponseDataLength - 1);
				// Only the copied part is decoded, so the zero padding left in the 100-byte buffer
				// never reaches the log.
				com.SydaRo.Lib.MitaTia.WriteLog (logLevel, new string[]{ "" + System.Text.Encoding.UTF8.GetString (responseBytes, 0, infoReply.ResponseDataLength - 1) });
				} else {
				com.SydaRo.Lib.MitaTia.WriteLog (-1, new string[]{ "" });
				}
			} else {
				com.SydaRo.Lib.MitaTia.WriteLog (-1, new string[]{ "" });
				return;
			}
		}
		internal void RequestStatus33()
		{
			byte logLevel = 10;
			byte[] responseBytes,tx;
			ITLlib.SSP_COMMAND infoReply;
			com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
			// Same flow as RequestStatus32, differing only in the command byte sent.
			responseBytes = new byte[100];
			tx = new byte[1];
			tx [0] = 0x21;
			infoReply = SendCommand (tx, 1, null);
			if (infoReply != null) {
				if (CheckResponseStatus (infoReply)) {
				Array.Copy (infoReply.ResponseData, 1, responseBytes, 0, infoReply.ResponseDataLength - 1);
				com.SydaRo.Lib.MitaTia.WriteLog (logLevel, new string[]{ "" + System.Text.Encoding.UTF8.GetString (responseBytes, 0, infoReply.ResponseDataLength - 1) });
				} else {
				com.SydaRo.Lib.MitaTia.WriteLog (-1, new string[]{ "" });
				}
			} else {
				com.SydaRo.Lib.MitaTia.WriteLog (-1, new string[]{ "" });
				return;
			}
		}
		internal void ReadDataBytes()
		{
			byte[] tx;
			ITLlib.SSP_COMMAND reply;
			byte logLevel = 10;
			com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
			tx = new byte[1];
			tx[0] = (Byte)'O';
			reply = SendCommand(tx, 1,null);
			if (reply != null)
			{
				Byte j;
				int t;
				if (CheckResponseStatus(reply))
				{
				 	t = sspCommand.ResponseDataLength - 1;
					byte[] data = new byte[t];
					Array.Copy(sspCommand.ResponseData, 1, data, 0, sspCommand.ResponseDataLength - 1);
					com.SydaRo.Lib.MitaTia.WriteLog(1, new string[]{ "" });
					for (j = 0; j < data.Length; j++)
					{
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + ByteToStr.Format(data[j]) });
						j++;
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + BitConverter.ToInt16(data, j).ToString() });
						j += 1;
					}
					// channelBuffer is replaced only after an accepted reply, so a failed exchange
					// leaves its earlier contents in place.
					channelBuffer = data;
				}
				else
				{
					com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
					return;
				}
			}
			else
			{
				com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
				return;
			}
		}		
		private bool ReadFirmwareInfo()
		{
			byte[] tx;
			ITLlib.SSP_COMMAND reply;
			byte logLevel = 10;
			com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
			tx = new byte[1];
			tx[0] = (Byte)'X';
			reply = SendCommand(tx,1,null);
			if (reply != null)
			{
				if (CheckResponseStatus(reply))
				{
					// The reply data must span at least 22 bytes: one byte is logged from offset
					// 1, then five values are read with DeviceHelpers.ToInt32 at offsets 2, 6, 10,
					// 14 and 18.
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + reply.ResponseData[1] });

					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + DeviceHelpers.ToInt32(reply.ResponseData, 2) });
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + DeviceHelpers.ToInt32(reply.ResponseData, 6) });
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + DeviceHelpers.ToInt32(reply.ResponseData, 10) });
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + DeviceHelpers.ToInt32(reply.ResponseData, 14) });
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" + DeviceHelpers.ToInt32(reply.ResponseData, 18) });
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
					// Both failure paths return false after logging at level -1, so callers can
					// tell a successful read only by a return value of true.
					return true;
				}
				else
				{
					com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
					return false;
				}
			}
			else
			{
				com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
				return false;
			}
		}
		private bool ReadProtocolVersion()
		{
			byte[] tx;
			ITLlib.SSP_COMMAND reply;
			byte logLevel = 10;
			com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
			tx = new byte[1];
			tx[0] = (Byte)'Y';
			reply = SendCommand(tx,1,null);
			if (reply != null)
			{
				if (CheckResponseStatus(reply))
				{
					// An accepted reply logs a fixed message without reading its data, so the
					// return value alone reports the outcome.
					String[] ss = new String[] { "" };
                    com.SydaRo.Lib.MitaTia.WriteLog(logLevel, ss);
					return true;
				}
				else
				{
					com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
					return false;
				}
			}
			else
			{
				com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
				return false;
			}
		}
			
			
		private void RunSetupAfterAck()
		{
			byte[] tx;
			ITLlib.SSP_COMMAND reply;
			byte logLevel = 10;
			com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
			tx = new byte[1];
			tx[0] = (Byte)'8';
			reply = SendCommand(tx,1,null);
			if (reply != null)
			{
				if (CheckResponseStatus(reply))
				{
					com.SydaRo.Lib.MitaTia.WriteLog(logLevel, new string[]{ "" });
					// enable_routing runs only after the device accepts the command, so a null or
					// rejected reply skips routing entirely.
					enable_routing();
				}
				else
				{
					com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
					return;
				}
			}
			else
			{
				com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]{ "" });
				return;
			}
		}
	}
}
