using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

/// <summary>
/// NO ESCRIBIR NADA EN ESTE ARCHIVO!!!
/// </summary>

static class TPVConnectorWrapped
{
    /* Constante con el nombre de la versión C */
    const string TPVCONNECTORC = "TPVConnectorC_17.dll";

    /* Estructura que se pasa a los datos de la transacción */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct trans_details_wrapped
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        internal string trans_id; /* ID único y unario del servidor */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        internal string date; /* Fecha con formato 0000-00-00T00:00:00 */
        internal char op_type; /* Tipo de operación */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        internal string amount; /* Importe de la operación */
        internal int curr_code; /* Código de la moneda de la operación */
        internal char contactless; /* t para CTLS, f para no. */
        internal char entry_mode; /* Métod de entrada de datos de la tarjeta */
        internal char verif_mode; /* Método de autorización de la operacion */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        internal string commerce_name; /* Nombre del comercio */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        internal string commerce_city; /* Ciudad del comercio */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
        internal string commerce_fuc; /* Número FUC */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        internal string HCP; /* Hora de cierre parcial */
        internal int op_num; /* Número de operación asociado al banco */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        internal string auth_num; /* Número de autorización que asigna el banco */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 27)]
        internal string card_holder; /* Nombre del titular de la tarjeta */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        internal string PAN; /* Numero/PAN Enmascarado */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        internal string AID; /* Application ID */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        internal string DDF; /* DDF (Dynamic Data File) de la tarjeta */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        internal string app_lbl; /* Nombre simbólico de la aplicación */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string ARC; /* Código de respuesta de la tarjeta */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        internal string BIN; /* BIN de la tarjeta */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string commerce_bcode; /* Cod. de comercio del banco emisor de la tarjeta */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        internal string text; /* Mensaje o error que contiene la operación */
        internal int set; /* Conjunto de caracteres usado (0..15) */
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct bank_total_wrapped
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
        internal string FUC; /* Número FUC */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        internal string bank_code;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        internal string pay_num; /* Número de operaciones de cobro */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        internal string pay_total; /* Total de operaciones de cobro */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        internal string ref_num; /* Número de operaciones de devolución */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        internal string ref_total; /* Total de operaciones de devolución */
        internal int set; /* Conjunto de caracteres usado (0..15) */
    };

    /*Estructura de total*/
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct total_details_wrapped
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        internal string date; /* Fecha con formato 0000-00-00T00:00:00 */
        internal int num; /* Número de banco */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        internal IntPtr[] bank_totals_ptr; /* Información de los bancos */
        internal int set; /* Conjunto de caracteres usado (0..15) */
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct df_options_wrapped
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        internal string amount1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string term1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        internal string amount2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string term2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        internal string amount3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string term3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        internal string amount4;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string term4;
        internal int set; /* Conjunto de caracteres usado (0..15) */
    }

    /* Estructura con los errores de transaccion */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct trans_error_wrapped
    {
        internal TPVConnector.errors code;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        internal string desc;
    };

    /* Funciones de tipo callback que se llaman de la C y luego en la wrapepr se ejecutan las funciones del usuario C# */

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void fnTransOkWrapped(trans_details_wrapped details);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void fnTotalOkWrapped(total_details_wrapped details);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void fnErrWrapped(trans_error_wrapped error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void fnMsgWrapped([MarshalAs(UnmanagedType.LPStr)] String msg);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void fnDbgWrapped([MarshalAs(UnmanagedType.LPStr)] String dbg);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void fnDfOptWrapped(df_options_wrapped options);

    /* Registro de las funciones de paso de la C# -> C -> C# */
    [DllImport(TPVCONNECTORC, EntryPoint = "tpvconnector_register", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int tpvconnector_register(fnTransOkWrapped trans_details, fnTotalOkWrapped total_details, fnErrWrapped trans_error, fnMsgWrapped msg, fnDbgWrapped dbg, fnDfOptWrapped dfOpt, char* host); // NOLINT

    /* funciones de TPV que se llaman desde C# directamente a la función de la C */
    [DllImport(TPVCONNECTORC, EntryPoint = "tpvconnector_pay", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int tpvconnector_pay(char* bill_number, char* amount, int currency_code); // NOLINT

    [DllImport(TPVCONNECTORC, EntryPoint = "tpvconnector_refund", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int tpvconnector_refund(char* trans_id, char* trans_date, char* bill_number, char* amount, int currency_code); // NOLINT

    [DllImport(TPVCONNECTORC, EntryPoint = "tpvconnector_print_trans", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int tpvconnector_print_trans(char* trans_id, char* trans_date); // NOLINT

    [DllImport(TPVCONNECTORC, EntryPoint = "tpvconnector_total", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int tpvconnector_total(char* trans_date); // NOLINT

    [DllImport(TPVCONNECTORC, EntryPoint = "tpvconnector_df_term", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int tpvconnector_df_term(int df_options);

    /* Función que se ejecuta en la wrapper y transforma los datos a estructuras C# y llama a la funcion del usuario*/
    internal static void fnTransOkCallbackWrapped(TPVConnectorWrapped.trans_details_wrapped details)
    {
        TPVConnector.trans_details new_trans_details = trans_details_from_wrapped(details);
        TPVConnector.fnTransOkCall(new_trans_details);
    }

    internal static void fnTotalOkCallbackWrapped(TPVConnectorWrapped.total_details_wrapped details)
    {
        List<bank_total_wrapped> bank_totals = new List<bank_total_wrapped>();
        for (var i = 0; i < details.num; ++i)
        {
            bank_totals.Add(
                (bank_total_wrapped)Marshal.PtrToStructure(
                    new IntPtr(
                        details.bank_totals_ptr[0].ToInt64() + i * (Marshal.SizeOf(typeof(bank_total_wrapped)))),
                typeof(bank_total_wrapped)));
        }
        TPVConnector.total_details new_total_details = total_details_from_wrapped(details, bank_totals);
        TPVConnector.fnTotalOkCall(new_total_details);
    }

    internal static void fnErrCallbackWrapped(TPVConnectorWrapped.trans_error_wrapped error)
    {
        TPVConnector.trans_error new_trans_error = trans_error_from_wrapped(error);
        TPVConnector.fnErrCall(new_trans_error);
    }

    internal static void fnMsgCallbackWrapped(string msg)
    {
        TPVConnector.fnMsgCall(msg);
    }

    internal static void fnDbgCallbackWrapped(string dbg)
    {
        TPVConnector.fnDbgCall(dbg);
    }

    internal static void fnDfOptionsCallbackWrapped(df_options_wrapped options)
    {
        TPVConnector.df_options new_df_options = df_options_from_wrapped(options);
        if (useDfOptions)
            TPVConnector.fnDfOptCall(new_df_options);
        else
            TPVConnector.df_term(0);
    }

    internal static bool useDfOptions = true;


    /* Conversión de strings de C# a char* de C */
    internal static unsafe void StrToCharPtr(string strw, ref sbyte* str)
    {
        char[] chars = new char[strw.Length + 1];
        chars = strw.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            str[i] = (sbyte)chars[i];
        str[chars.Length] = 0;
    }

    /* Conversión de char* de C a string de C# */
    private static unsafe string SByteArrToStr(sbyte[] sbyteArr)
    {
        string message;
        fixed (sbyte* arr = sbyteArr)
        {
            message = new String(arr);
        }
        return message;
    }

    /* Conversión de string de C# a sbyte[] de C */
    private static void StrToCharArr(string strw, ref sbyte[] str)
    {
        char[] chars = new char[strw.Length + 1];
        chars = strw.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            str[i] = (sbyte)chars[i];
        str[chars.Length] = 0;
    }

    /* Conversión de struct de C a struct de C# "Usuario"*/
    private static TPVConnector.total_details total_details_from_wrapped(TPVConnectorWrapped.total_details_wrapped total_d, List<TPVConnectorWrapped.bank_total_wrapped> bank_t)
    {
        TPVConnector.total_details new_total_det = new TPVConnector.total_details()
        {
            num = total_d.num,
            date = total_d.date,
            set = total_d.set,
            banks = new List<TPVConnector.bank_total>()
        };


        TPVConnector.bank_total bank_aux = new TPVConnector.bank_total();

        bank_t.ForEach(delegate (TPVConnectorWrapped.bank_total_wrapped bt)
        {
            bank_aux.FUC = bt.FUC;
            bank_aux.bank_code = bt.bank_code;
            bank_aux.pay_num = bt.pay_num;
            bank_aux.pay_total = bt.pay_total;
            bank_aux.ref_num = bt.ref_num;
            bank_aux.ref_total = bt.ref_total;
            bank_aux.set = bt.set;
            new_total_det.banks.Add(bank_aux);
        });
        return new_total_det;
    }

    private static TPVConnector.trans_error trans_error_from_wrapped(TPVConnectorWrapped.trans_error_wrapped trans_err)
    {
        return new TPVConnector.trans_error()
        {
            code = trans_err.code,
            desc = trans_err.desc
        };
    }

    private static TPVConnector.trans_details trans_details_from_wrapped(TPVConnectorWrapped.trans_details_wrapped trans_det)
    {
        return new TPVConnector.trans_details()
        {
            AID = trans_det.AID,
            amount = trans_det.amount,
            app_lbl = trans_det.app_lbl,
            ARC = trans_det.ARC,
            auth_num = trans_det.auth_num,
            BIN = trans_det.BIN,
            card_holder = trans_det.card_holder,
            commerce_bcode = trans_det.commerce_bcode,
            commerce_city = trans_det.commerce_city,
            commerce_fuc = trans_det.commerce_fuc,
            commerce_name = trans_det.commerce_name,
            contactless = trans_det.contactless,
            curr_code = trans_det.curr_code,
            date = trans_det.date,
            DDF = trans_det.DDF,
            entry_mode = trans_det.entry_mode,
            HCP = trans_det.HCP,
            op_num = trans_det.op_num,
            op_type = trans_det.op_type,
            PAN = trans_det.PAN,
            set = trans_det.set,
            text = trans_det.text,
            trans_id = trans_det.trans_id,
            verif_mode = trans_det.verif_mode
        };
    }
    private static TPVConnector.df_options df_options_from_wrapped(TPVConnectorWrapped.df_options_wrapped options)
    {
        return new TPVConnector.df_options()
        {
            amount1 = options.amount1,
            term1 = options.term1,
            amount2 = options.amount2,
            term2 = options.term2,
            amount3 = options.amount3,
            term3 = options.term3,
            amount4 = options.amount4,
            term4 = options.term4,
            set = options.set
        };
    }
}
