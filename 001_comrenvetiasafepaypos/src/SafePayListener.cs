/*
 * Callbacks that the event dispatcher in SafePayCommon invokes, one for each event id from 1 to 5.
 */
namespace com.renvetia.safepay.pos {
	public interface SafePayListener {
		void handleDeviceStatus(int status);
		void handleDepositAmount(int amount);
		void handleDispenseAmount(int amount);
		void handleInventoryList(string list);
		void handleUrgentMessage(string msg);
	}
}
