/*
 * Single-method callback that receives log message text.
 */
using System;

namespace com.CyteviaPay.Lib
{
    public interface MitaTiaLogger
    {
        void handleLog(String message);
    }
}
