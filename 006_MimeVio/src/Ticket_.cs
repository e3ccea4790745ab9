/*
 * Returns the Java class object cached in __Ticket.staticClass for Ticket.
 */
using java.lang;
using net.sf.jni4net.attributes;

namespace MimeVio
{
    public class Ticket_
    {
        public static global::java.lang.Class _class { get { return __Ticket.staticClass; } }
    }
}
