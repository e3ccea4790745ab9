/*
 * Callback contract of seven void methods through which an implementer receives integer amounts
 * and codes, or text reports.
 */
namespace com.CyteviaPay.Lib
{
  public interface MitaTiaListener
  {
    void handleDepositAmount(int depositedAmount);

    void handleDeviceStatus(int value);

    void handleDispenseAmount(int pDispensedAmount);

    void handleDispensingAmount(int DispensedAmount, int DispensedNoteTypes, int DispenseType);

    void handleInventoryList(string cashStatus);

    void handleUrgentMessage(string urgentMessage);

    void handleInfo(string message);
  }
}
