namespace MimeVio
{
	// Receives the library's responses; register() takes it, PaymentBridge calls it.
	public interface MimeVioCallbacks
	{
		void handleCollectCallback(int amount);
		void handleInventoryCallback(Denomination[] inventory);
		void handleTicketOKCallback(Ticket ticket);
		void handleErrorCallback(Message status);
		void handleUrgentMessage(string msg);
		void handleTotalsCallback(Total t);
		void handleCSWSCallback(string json);
		void handleButtonPressed(int button);
	}
}
