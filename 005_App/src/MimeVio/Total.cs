/*
 * Builds a payment totals summary from a JSON token, keeping one PaymentRecord per element of its
 * banks array, then renders it as text and prints it. The constructor must run first, since
 * ToString and printTotal read the fields and Entries it fills. printTotal calls ToString(true) on
 * the UI dispatcher and writes the text to an XPS file. It then reads that file back, sends it to
 * the PrintDialog's queue, and reports whether the printer ran out of paper.
 */
using Newtonsoft.Json.Linq;
using MimeVio.Properties;
using App.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace MimeVio
{
    public class Total
    {
        public string date;
        public int numBanks;
        public string numCashPayments;
        public string amountCashPayed;
        public int numRefunds;
        public string amountRefunded;

        public bool isEmpty;

        internal List<PaymentRecord> Entries;

        public Total(JToken x)
        {
            Entries = new List<PaymentRecord>();
            date = PaymentBridge.getT2String(x, "date");

            numBanks = PaymentBridge.getT2Int(x, "numBanks");
            numCashPayments = PaymentBridge.getT2String(x, "numCashPayments");
            amountCashPayed = PaymentBridge.getT2String(x, "amountCashPayed");
            numRefunds = PaymentBridge.getT2Int(x, "numRefunds");
            amountRefunded = PaymentBridge.getT2String(x, "amountRefunded");
            
            // A zero bank count marks the total empty, but any element in banks below clears the
            // flag again. A nonzero count with an empty array therefore leaves isEmpty false and
            // Entries empty.
            if (numBanks == 0)
            {
                isEmpty = true;
            }

            JArray rs = PaymentBridge.getT2StringArray(x, "banks");

            for (int i = 0; i < rs.Count; i++)
            {
                String cod = PaymentBridge.getT2String(rs[i], "bankCode");
                String fuc = PaymentBridge.getT2String(rs[i], "fuc");
                String np = PaymentBridge.getT2String(rs[i], "numPayments");
                String ap = PaymentBridge.getT2String(rs[i], "amountPayments");
                String nr = PaymentBridge.getT2String(rs[i], "numRefunds");
                String ar = PaymentBridge.getT2String(rs[i], "amountRefunds");

                Entries.Add(new PaymentRecord(cod, fuc, np, ap, nr, ar));
                isEmpty = false;
            }
        }

        /// <summary>
        /// With x true the text is left-aligned and ends with a thanks line and the current time,
        /// as used for printing. With x false each line after a break gets a tab and the footer is
        /// dropped.
        /// </summary>
        public string ToString(bool x = true)
        {
            string text = "";
            // If date is missing or DateTime.Parse rejects it, the heading is written without a
            // timestamp instead of failing.
            try
            {
                DateTime date = DateTime.Parse(this.date);
                text = text + "\n" + Resources.txtTotales + "\n" + date.ToString("G") + Environment.NewLine;
            }
            catch (Exception)
            {
                text = text + "\n" + Resources.txtTotales + "\n" + Environment.NewLine;
            }
            if (Entries.Count > 0)
            {
                foreach (PaymentRecord item in Entries)
                {
                    text = text + Environment.NewLine + "\n" + (x ? "" : "\t");
                    // The CASH code gets its own label and skips the bank and FUC lines.
                    if (item.bankCode == "CASH")
                    {
                        text = text + Resources.txtEfectivo + "\t" + (x ? "" : "\t");
                    }
                    else
                    {
                        text = text + Resources.txtBanco + "\t" + item.bankCode + Environment.NewLine + (x ? "" : "\t");
                        text = text + "FUC: " + item.MerchantCode + Environment.NewLine + (x ? "" : "\t");
                    }
                    text = text + Resources.txtPagos + "\t" + item.numPayments + Environment.NewLine + (x ? "" : "\t");
                    // Amounts are whole cents: "1250" becomes 12.5 followed by €, formatted with
                    // the current culture. int.Parse throws on a non-integer amount, and nothing
                    // here catches it.
                    text = text + Resources.txtValorPagos + "\t" + (float)int.Parse(item.amountPayments) / 100f + "€" + Environment.NewLine + (x ? "" : "\t");
                    text = text + Resources.txtDevoluciones + "\t" + item.numRefunds + Environment.NewLine + (x ? "" : "\t");
                    text = text + Resources.txtValorDevoluciones + "\t" + (float)int.Parse(item.amountRefunds) / 100f + "€" + Environment.NewLine;
                    text = text + (x ? "" : "\t");
                }
                text = text + (x ? "\n" + Resources.txtMuchasGracias + "\n" + DateTime.Now.ToString("G") : "");
            }
            else if (isEmpty)
            {
                // Reached only when there are no entries and numBanks was zero, so a nonzero count
                // with no banks yields the heading alone.
                text = text + Environment.NewLine + "\n" + Resources.txtNoHayOperaciones;
            }
            return text;
        }

        public bool printTotal()
        {
            string texto = "";
            TextBlock Label;
            FixedPage canvas;
            XpsDocument doc = null;
            XpsDocumentWriter Writer = null;
            bool noPaper = false;
            // An empty total prints nothing and returns true.
            if (!isEmpty)
            {
                // The file is named after the raw date string, relative to the working directory.
                doc = new XpsDocument("" + (date + ".xps"), FileAccess.Write);
                Writer = XpsDocument.CreateXpsDocumentWriter(doc);
                // The WPF elements are created and laid out on the dispatcher thread. Invoke
                // blocks until printing finishes, so noPaper is set before the return.
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    canvas = new FixedPage();
                    canvas.Width = 200;
                    canvas.Height = 600;

                    Label = new TextBlock();
                    Label.FontSize = 16;
                    Label.Text = PaymentBridge.library.Config.merchantName + "";
                    Label.Width = 180;
                    Label.TextAlignment = TextAlignment.Center;
                    Label.FontWeight = FontWeights.Bold;
                    Label.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
                    canvas.Children.Add(Label);
                    texto = "" + ToString(true);
                    Label = new TextBlock();
                    Label.Text = texto;
                    Label.FontSize = 14;
                    Label.Margin = new Thickness(0.0, 5.0, 0.0, 5.0);
                    // Measuring and arranging at 150 by 800 lays out the text block before it is
                    // written, since it is never shown in a window.
                    Size size = new Size(150.0, 800.0);
                    Label.Measure(size);
                    Label.Arrange(new Rect(size));
                    Label.UpdateLayout();
                    canvas.Children.Add(Label);
                    Writer.Write(canvas);
                    // The writer's package is closed before the same file is reopened for reading
                    // and printed.
                    doc.Close();
                    PrintDialog printDialog = new PrintDialog();
                    XpsDocument xpsDocument = null;
                    xpsDocument = new XpsDocument("" + date + ".xps", FileAccess.Read);
                    // PrintDocument sends the document to the dialog's queue without showing the
                    // dialog, and IsOutOfPaper is read right after submission.
                    printDialog.PrintDocument(xpsDocument.GetFixedDocumentSequence().DocumentPaginator, "");
                    noPaper = printDialog.PrintQueue.IsOutOfPaper;
                    xpsDocument.Close();
                    doc.Close();
                }), new object[0]);
            }
            return !noPaper;
        }
    }
}
