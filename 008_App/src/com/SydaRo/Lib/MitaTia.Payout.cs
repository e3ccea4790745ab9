using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using App.BillValidation;

namespace com.SydaRo.Lib
{
    public partial class MitaTia
    {
        private void PayoutProcessThread()
        {
            WriteLog(1, StringDecoder.Decode("") + Thread.CurrentThread.Name);
            while (!bProcessPayoutCommands)
            {
                if (cmdPayout.ProcessPollResponse())
                {
                    ValidatorHelpers.CoinUnitOffline = false;
                }
                else if (!NegotiatePayout(10, 3))
                {
                    Thread.Sleep(300);
                    ValidatorHelpers.CoinUnitOffline = true;
                }
                Thread.Sleep(20);
            }
            portIsOpen = false;
        }

        private int noteTransfer(short action)
        {
            if (!Running)
            {
                WriteLog(-1, Name.NOT_Open);
                return -99;
            }
            cmd.Emptying = true;
            return cmd.SendCommand63() ? 0 : -1;
        }

        private int SimulateDispensing(ref int amount, byte cashToBeDispensed, StringBuilder strUnitsDispensed, StringBuilder strUnitsRemainingInCashBox, bool simulate)
        {
            if (!Running)
            {
                WriteLog(-1, Name.NOT_Open);
                return -99;
            }
            updateInventory();
            payoutPlan.Clear();
            validatorPlan.Clear();
            payoutStock = cmdPayout.UnitDataList.OrderByDescending(p => p.Value).ToList();
            validatorStock = cmd.UnitDataList.OrderByDescending(p => p.Value).ToList();
            int rest = amount;
            PlanValidatorUnits(ref rest);
            if (ValidatorHelpers.CountC > 0)
            {
                PlanBalancedPayoutUnits(ref rest);
            }
            else
            {
                PlanPayoutUnits(ref rest);
            }
            if (rest != 0)
            {
                WriteLog(-1, Name.dispense + rest);
                return -3;
            }
            transactionData = BuildPayout(payoutPlan, out payoutPlanCount, out payoutPlanLength);
            transactionDataPayout = BuildPayout(validatorPlan, out validatorPlanCount, out validatorPlanLength);
            if (!simulate)
            {
                if (validatorPlanCount > 0 && !(cmd.SendFramedCommand(validatorPlanCount, transactionDataPayout, validatorPlanLength, true) && cmd.SendFramedCommand(validatorPlanCount, transactionDataPayout, validatorPlanLength, false)))
                {
                    return -9;
                }
                if (payoutPlanCount > 0 && !(cmdPayout.SendFramedCommand(payoutPlanCount, transactionData, payoutPlanLength, true) && cmdPayout.SendFramedCommand(payoutPlanCount, transactionData, payoutPlanLength, false)))
                {
                    return -9;
                }
                eventDispenseAmount(amount);
            }
            if (concatCashBox(strUnitsDispensed, payoutPlan, validatorPlan, false, false) != 0)
            {
                return -4;
            }
            return rejectResultNote(strUnitsRemainingInCashBox) == 0 ? 0 : -5;
        }

        private static byte[] BuildPayout(List<Bill> plan, out byte count, out byte length)
        {
            List<Bill> paid = plan.Where(p => p.Count > 0).ToList();
            byte[] data = new byte[paid.Count * 9];
            int offset = 0;
            paid.ForEach(p => ValidatorHelpers.AppendPacketBytes(ref data, ref offset, DeviceHelpers.GetShortBytes((short)p.Count), DeviceHelpers.GetIntBytes(p.Value), p.Currency));
            count = (byte)paid.Count;
            length = (byte)offset;
            return data;
        }
    }
}
