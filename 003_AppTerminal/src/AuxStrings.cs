using System;

namespace App.Terminal
{
    /// <summary>
    /// The protocol's keys and the processor's log texts: z gives the name of the member of s.
    /// </summary>
    internal static class AuxStrings
    {
        internal enum s
        {
            status_ticket = 28,
            requestop = 30,
            msg_frauded_collect = 304,
            msg_blocked = 305,
            total = 306,
            ended = 307,
            inventory = 308,
            msg_frauded = 310,
            ticket = 311,
            msg_reset = 313,
            msg_frauded_first = 348,
            recovery = 349,
            info = 350,
            action_name = 400,
            action_error,
            registerop,
            registerop2,
            registerop3,
            registerop_error,
            registerpayment,
            registerpayment_error,
            requestop_error,
            type,
            print,
            user,
            amount,
            currency,
            input,
            billnumber,
            date,
            transnt,
            register_optype,
            register_subtype,
            register_currency,
            register_amount,
            register_inventory,
            denominations,
            denom,
            denomCount,
            stypes,
            empty,
            invalid_op_params,
            invalid_haveCash,
            invalid_op_date,
            invalid_op_transnt,
            invalid_op_date_certificate,
            invalid_op_date_certificate2,
            invalid_op_date_certificate3,
            invalid_inventory,
            opcode_error,
            strFaultMade,
            soapdPOSBusy,
            soapdPOSFrauded,
            restdetectado,
            fdetectado,
            some_failed,
            threadIs,
            threadStarting,
            threadLOOP,
            threadClosing,
            threadStopped,
        }

        internal static string z(int i)
        {
            return Enum.GetName(typeof(s), i);
        }
    }
}
