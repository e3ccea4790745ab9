using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Terminal;
using Xunit;

/// <summary>
/// The card jobs, handed to the terminal's worker as the request processor hands them on
/// (requestOp, requestState) and answered by the PIN pad stand-in through its callbacks.
/// </summary>
public class CardJobsTests : IClassFixture<CardJobsTests.Worker>
{
    public class Worker : IDisposable
    {
        private readonly AtmController controller;

        public Worker()
        {
            // A start as in a fresh process: a service run before has closed its connection, and
            // the worker registers with the PIN pad again.
            if (TerminalService.CurrentTerminal != null)
                SpinWait.SpinUntil(() => TerminalService.ConnectionBroken, 5000);
            typeof(AtmController).GetField("PinPadRegistered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            TerminalService.CurrentTerminal = new SaimaPayTerminal();
            controller = new AtmController();
            controller.ClearHalt(); // a client is connected
            new Thread(controller.RunWorker) { IsBackground = true }.Start();
            while (!TerminalService.CurrentTerminal.IdleState)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            controller.StopWorker();
        }
    }

    private static SaimaPayTerminal Terminal => TerminalService.CurrentTerminal;

    /// <summary>Runs one card job (ActionType 1 pay, 3 refund, 5 totals, 6 reprint); gives its answers.</summary>
    private static List<TransactionState> Run(int actionType, TransactionRecord op)
    {
        TransactionState old;
        while (Terminal.StatEntries.TryDequeue(out old)) { }
        Terminal.requestOp = op;
        Terminal.requestState.Action = 1;
        Terminal.requestState.ActionType = actionType;
        Terminal.requestState.Id++;
        for (int i = 0; i < 100 && (Terminal.currentState.Id != Terminal.requestState.Id || Terminal.currentState.Action != 0); i++)
            Thread.Sleep(50);
        return Terminal.StatEntries.ToList();
    }

    private static TicketRecord Pay(int amount)
    {
        Assert.Equal(amount, Run(1, new TransactionRecord { Amount = amount, Currency = 978, Input = 1, BillNumber = "B1" }).Last().AmountEmv);
        return Terminal.ticket;
    }

    [Fact]
    public void PaymentGivesTheTicket()
    {
        TicketRecord ticket = Pay(1250);
        Assert.Equal(1250, ticket.AmountEmv);
        Assert.Equal(978, ticket.CurrCode);
        Assert.NotEmpty(ticket.TransId);
        Assert.NotEmpty(ticket.AuthNum);
        Assert.NotEmpty(ticket.CardNumber);
        Assert.Equal(1, ticket.State);
    }

    [Fact]
    public void RefundGivesTheRefundTicket()
    {
        string paid = Pay(900).TransId;
        List<TransactionState> answers = Run(3, new TransactionRecord { Amount = 400, Currency = 978, Input = 1, BillNumber = "B1", TransNt = paid, Date = "" });
        Assert.Equal(400, answers.Last().AmountEmv);
        Assert.Equal(400, Terminal.ticket.AmountEmv);
        Assert.Equal('D', Terminal.ticket.OpType);
        Assert.NotEqual(paid, Terminal.ticket.TransId);
    }

    [Fact]
    public void TotalsCountTheDaysPayments()
    {
        TransactionRecord day = new TransactionRecord { Date = DateTime.Now.ToString("dd-MM-yyyy 00:00:00") };
        Run(5, day);
        BankEntry before = Terminal.total.Banks.Single();
        Pay(700);
        Run(5, day);
        BankEntry after = Terminal.total.Banks.Single();
        Assert.Equal(int.Parse(before.PayNum) + 1, int.Parse(after.PayNum));
        Assert.Equal(long.Parse(before.PayTotal) + 700, long.Parse(after.PayTotal));
        Assert.False(Terminal.TotalReq);
    }

    [Fact]
    public void ReprintGivesBackTheTransaction()
    {
        TicketRecord paid = Pay(300);
        string id = paid.TransId, auth = paid.AuthNum;
        Pay(200);
        Assert.Equal(300, Run(6, new TransactionRecord { TransNt = id, Date = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") }).Last().AmountEmv);
        Assert.Equal(id, Terminal.ticket.TransId);
        Assert.Equal(auth, Terminal.ticket.AuthNum);
        Assert.False(Terminal.PrintTrans);
    }

    [Fact]
    public void PinPadErrorsEndTheJobWithTheirAnswer()
    {
        TransactionState refused = Run(1, new TransactionRecord { Amount = 0, Currency = 978, Input = 1, BillNumber = "B1" }).Last();
        Assert.Equal("invalid amount", refused.Msg);
        Assert.Equal(0, refused.AmountEmv);
        Assert.Equal(0, Run(6, new TransactionRecord { TransNt = "1", Date = "" }).Last().AmountEmv);
        Assert.False(Terminal.PrintTrans);
    }
}
