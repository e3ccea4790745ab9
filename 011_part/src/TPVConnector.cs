using System.Collections.Generic;

/// <summary>
/// PUBLIC
/// </summary>

public class TPVConnector
{
	public enum errors
	{
		COMM_TOUT, // Timeout en la espera por una respuesta por parte del TPV.
		COMM_UNK_CMD, // El TPV ha retornado un mensaje desconocido.
		COMM_ERROR, // Error en la comunicación entre la DLL y el TPV.
		TRANS_DENIED, // Denegación de transacción por falta de información (micropago).
		TRANS_NOT_FIN, // Transacción incompleta debida a errores (el segundo código de este error puede indicar el error encontrado).
		EXCEPTION, // Error debido a una excepción ilegal o desconocida.
		INPUT_PARAMS, // Error debido a que algún parámetro de entrada no es correcto.
		VERSION_NAK, // Es necesario actualizar la DLL.
		no_error,
		card_invalid,
		transaction_cancelled,
		card_sw_disabled,
		fallback_ot,
		card_blocked,
		transaction_rejected,
		fallback_inf,
	}

	public struct trans_error
	{
		public errors code;
		public string desc;
	}

	public struct trans_details
	{
		public string trans_id; /* ID único y unario del servidor */
		public string date; /* Fecha con formato 0000-00-00T00:00:00 */
		public char op_type; /* Tipo de operación */
		public string amount; /* Importe de la operación */
		public int curr_code; /* Código de la moneda de la operación */
		public char contactless; /* t para CTLS, f para no. */
		public char entry_mode; /* Métod de entrada de datos de la tarjeta */
		public char verif_mode; /* Método de autorización de la operacion */
		public string commerce_name; /* Nombre del comercio */
		public string commerce_city; /* Ciudad del comercio */
		public string commerce_fuc; /* Número FUC */
		public string HCP; /* Hora de cierre parcial */
		public int op_num; /* Número de operación asociado al banco */
		public string auth_num; /* Número de autorización que asigna el banco */
		public string card_holder; /* Nombre del titular de la tarjeta */
		public string PAN; /* Numero/PAN Enmascarado */
		public string AID; /* Application ID */
		public string DDF; /* DDF (Dynamic Data File) de la tarjeta */
		public string app_lbl; /* Nombre simbólico de la aplicación */
		public string ARC; /* Código de respuesta de la tarjeta */
		public string BIN; /* BIN de la tarjeta */
		public string commerce_bcode; /* Cod. de comercio del banco emisor de la tarjeta */
		public string text; /* Mensaje o error que contiene la operación */
		public int set; /* Conjunto de caracteres usado (0..15) */
	}

	public struct bank_total
	{
		public string FUC; /* Número FUC */
		public string bank_code;
		public string pay_num; /* Número de operaciones de cobro */
		public string pay_total; /* Total de operaciones de cobro */
		public string ref_num; /* Número de operaciones de devolución */
		public string ref_total; /* Total de operaciones de devolución */
		public int set; /* Conjunto de caracteres usado (0..15) */
	};

	/*data de total*/
	public struct total_details
	{
		public string date; /* Fecha con formato 0000-00-00T00:00:00 */
		public int num; /* Número de banco */
		public List<bank_total> banks; /* Información de los bancos */
		public int set; /* Conjunto de caracteres usado (0..15) */
	};

	/*data de df_options*/
	public struct df_options
	{
		public string amount1;
		public string term1;
		public string amount2;
		public string term2;
		public string amount3;
		public string term3;
		public string amount4;
		public string term4;
		public int set; /* Conjunto de caracteres usado (0..15) */
	}

	public delegate void fnTransOk(trans_details details);
	public delegate void fnTotalOk(total_details details);
	public delegate void fnErr(trans_error error);
	public delegate void fnMsg(string msg);
	public delegate void fnDbg(string dbg);
	public delegate void fnDfOpt(df_options options);

	/* Funciones callback del usuario */
	public static fnTransOk fnTransOkCall;
	public static fnTotalOk fnTotalOkCall;
	public static fnErr fnErrCall;
	public static fnMsg fnMsgCall;
	public static fnDbg fnDbgCall;
	public static fnDfOpt fnDfOptCall;

	/* Callbacks para el WRAPPER */
	private static TPVConnectorWrapped.fnTransOkWrapped fnTransOkCallWrapped;
	private static TPVConnectorWrapped.fnTotalOkWrapped fnTotalOkCallWrapped;
	private static TPVConnectorWrapped.fnErrWrapped fnErrCallWrapped;
	private static TPVConnectorWrapped.fnMsgWrapped fnMsgCallWrapped;
	private static TPVConnectorWrapped.fnDbgWrapped fnDbgCallWrapped;
	private static TPVConnectorWrapped.fnDfOptWrapped fnDfOptCallWrapped;

	public static int register(fnTransOk trans_details, fnTotalOk total_details, fnErr trans_error, fnMsg msg, fnDbg dbg, string host = "127.0.0.1")
	{
		TPVConnectorWrapped.useDfOptions = false;
		return register(trans_details, total_details, trans_error, msg, dbg, null, host);
	}

	public static unsafe int register(fnTransOk trans_details, fnTotalOk total_details, fnErr trans_error, fnMsg msg, fnDbg dbg, fnDfOpt dfOpt, string host = "127.0.0.1")
	{
		/* Se asignan las funciones del usuario a las funciones C# que llamaran a las funciones C */
		fnTransOkCall = trans_details;
		fnTotalOkCall = total_details;
		fnErrCall = trans_error;
		fnMsgCall = msg;
		fnDbgCall = dbg;
		fnDfOptCall = dfOpt;

		/* Asignación de funciones C a C# que estan en el WRAPPER*/
		fnTransOkCallWrapped = TPVConnectorWrapped.fnTransOkCallbackWrapped;
		fnTotalOkCallWrapped = TPVConnectorWrapped.fnTotalOkCallbackWrapped;
		fnErrCallWrapped = TPVConnectorWrapped.fnErrCallbackWrapped;
		fnMsgCallWrapped = TPVConnectorWrapped.fnMsgCallbackWrapped;
		fnDbgCallWrapped = TPVConnectorWrapped.fnDbgCallbackWrapped;
		fnDfOptCallWrapped = TPVConnectorWrapped.fnDfOptionsCallbackWrapped;


		sbyte* c_host_ptr = stackalloc sbyte[host.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(host, ref c_host_ptr);
		return TPVConnectorWrapped.tpvconnector_register(fnTransOkCallWrapped, fnTotalOkCallWrapped, fnErrCallWrapped, fnMsgCallWrapped, fnDbgCallWrapped, fnDfOptCallWrapped, (char*)c_host_ptr);
	}

	public static unsafe int pay(string bill_number, string amount, int currency)
	{
		/* Se tienen que convertir los strings para la llamada a la función c */
		sbyte* c_bill_number_ptr = stackalloc sbyte[bill_number.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(bill_number, ref c_bill_number_ptr);
		sbyte* c_amount_ptr = stackalloc sbyte[amount.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(amount, ref c_amount_ptr);
		return TPVConnectorWrapped.tpvconnector_pay((char*)c_bill_number_ptr, (char*)c_amount_ptr, currency);
	}

	public static unsafe int refund_no_orig(string bill_number, string amount, int currency)
	{
		string trans_id = "0";
		string trans_date = "1900-01-01T00:00:00"; // No hace falta saberlo
		/* Se tienen que convertir los strings para la llamada a la función c */
		sbyte* c_trans_id_ptr = stackalloc sbyte[trans_id.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_id, ref c_trans_id_ptr);
		sbyte* c_trans_date_ptr = stackalloc sbyte[trans_date.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_date, ref c_trans_date_ptr);
		sbyte* c_bill_number_ptr = stackalloc sbyte[bill_number.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(bill_number, ref c_bill_number_ptr);
		sbyte* c_amount_ptr = stackalloc sbyte[amount.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(amount, ref c_amount_ptr);
		return TPVConnectorWrapped.tpvconnector_refund((char*)c_trans_id_ptr, (char*)c_trans_date_ptr, (char*)c_bill_number_ptr, (char*)c_amount_ptr, currency);
	}

	public static unsafe int refund(string trans_id, string trans_date, string bill_number, string amount, int currency)
	{
		/* Se tienen que convertir los strings para la llamada a la función c */
		sbyte* c_trans_id_ptr = stackalloc sbyte[trans_id.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_id, ref c_trans_id_ptr);
		sbyte* c_trans_date_ptr = stackalloc sbyte[trans_date.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_date, ref c_trans_date_ptr);
		sbyte* c_bill_number_ptr = stackalloc sbyte[bill_number.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(bill_number, ref c_bill_number_ptr);
		sbyte* c_amount_ptr = stackalloc sbyte[amount.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(amount, ref c_amount_ptr);
		return TPVConnectorWrapped.tpvconnector_refund((char*)c_trans_id_ptr, (char*)c_trans_date_ptr, (char*)c_bill_number_ptr, (char*)c_amount_ptr, currency);
	}

	public static unsafe int print_trans(string trans_id, string trans_date)
	{
		/* Se tienen que convertir los strings para la llamada a la función c */
		sbyte* c_trans_id_ptr = stackalloc sbyte[trans_id.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_id, ref c_trans_id_ptr);
		sbyte* c_trans_date_ptr = stackalloc sbyte[trans_date.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_date, ref c_trans_date_ptr);
		return TPVConnectorWrapped.tpvconnector_print_trans((char*)c_trans_id_ptr, (char*)c_trans_date_ptr);
	}

	public static unsafe int total(string trans_date)
	{
		/* Se tienen que convertir los strings para la llamada a la función c */
		sbyte* c_trans_date_ptr = stackalloc sbyte[trans_date.Length + 1];
		TPVConnectorWrapped.StrToCharPtr(trans_date, ref c_trans_date_ptr);
		return TPVConnectorWrapped.tpvconnector_total((char*)c_trans_date_ptr);
	}

	public static int df_term(int term)
	{
		return TPVConnectorWrapped.tpvconnector_df_term(term);
	}
}
