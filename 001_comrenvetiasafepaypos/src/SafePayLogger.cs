/*
 * Receives driver log messages and the assembly info line from SafePayCommon.
 */
namespace com.renvetia.safepay.pos {
	public interface SafePayLogger {
		void handleLog(string msg);
	}
}
