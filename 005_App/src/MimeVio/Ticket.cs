/*
 * Holds the fields of a payment result and turns them into printed receipts. ParseResponse copies
 * values out of a JSON result into the string properties and sets the sale/refund type.
 * printTicket then builds one or two receipt pages from those fields, writes each page to an XPS
 * file, reopens the file and sends it to the printer a configured number of times. The receipt
 * text combines resource labels with settings, the current operation and the log on PaymentBridge.
 * The fields must be filled first, because printTicket calls Trim on most of them and parses the
 * amounts as numbers.
 */
using App.Dialogs;
using Newtonsoft.Json.Linq;
using MimeVio.Properties;
using QuateLio;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace MimeVio
{
    /// <summary>
    /// One payment result, held as strings exactly as they came from the JSON response, plus the
    /// private sale/refund flag that picks the receipt heading.
    /// </summary>
    public class Ticket
    {
        public String aid { get; set; }
        /// <summary>
        /// The amount fields hold whole numbers in minor units; printTicket divides them by 100, so
        /// "1250" prints as 12.5 in the chosen format.
        /// </summary>
        public String amount_cash_dispense { get; set; }
        public String amount_cash { get; set; }
        public String amount_emv { get; set; }
        public String amount_emv_dispense { get; set; }
        public String amount_total { get; set; }
        public String app_lbl { get; set; }
        public String AuthResponseCode { get; set; }
        public String auth_num { get; set; }
        public String CardBin { get; set; }
        public String card_holder { get; set; }
        public String commerce_bcode { get; set; }
        public String commerce_city { get; set; }
        public String commerce_fuc { get; set; }
        public String commerce_name { get; set; }
        /// <summary>
        /// The value "0" makes printTicket treat the ticket as contact: that adds the contactless
        /// image and hides the authorisation response code line.
        /// </summary>
        public String contactless { get; set; }
        public String curr_code { get; set; }
        /// <summary>
        /// Raw date string from the response, printed as is; when it is empty, printTicket prints
        /// the current local time instead.
        /// </summary>
        private String dateTicket { get; set; }
        /// <summary>
        /// Set by ParseResponse only when dateTicket parses in the expected format; an unparsable
        /// date leaves it "", and an empty dateTicket leaves it unchanged.
        /// </summary>
        public String date { get; set; }
        public String DynamicDataFlag { get; set; }
        public String entry_mode { get; set; }
        public String HostCode { get; set; }
        public String op_num { get; set; }
        public String op_type { get; set; }
        public String pan { get; set; }
        public String Setting { get; set; }
        public String text { get; set; }
        public String trans_id { get; set; }
        public String verif_mode { get; set; }
        public String status { get; set; }
        int type = 1; // venta = 1 ; devolucion =2

        /// <summary>
        /// Returns false if any step or any single copy fails, and true otherwise; failures are
        /// logged rather than thrown.
        /// </summary>
        public bool printTicket()
        {
            bool printed = true;
            XpsDocument doc = null;

            try
            {
                XpsDocumentWriter dw = null;
                Boolean pagoEnEfectivo = false;
                // str picks both the output file name and which copy is built: its starting value
                // marks the merchant copy, and the second decoded value marks the customer copy.
                String str = StringDecoder.Decode("`ŭɬ");

                // Two passes by default, merchant copy then customer copy; a cash payment skips
                // straight to the customer copy.
                for (int x = 0; x < 2; x++)
                {

                    // A card amount of exactly "0" counts as a cash payment; it is re-checked on
                    // every pass but the field does not change between passes.
                    if (amount_emv == "0")
                    {
                        pagoEnEfectivo = true;
                    }
                    else
                    {
                        pagoEnEfectivo = false;
                    }

                    if (pagoEnEfectivo)
                    {
                        str = StringDecoder.Decode("`Ůɨ");
                        // With cash, x becomes 1 here and 2 after the loop step, so there is
                        // exactly one pass and it builds the customer copy.
                        x++;
                    }

                    // Opens the pass's XPS file for writing; the same path is reopened for reading
                    // further down, so both paths must stay built the same way.
                    doc = new XpsDocument("" + str + StringDecoder.Decode("*ŻɲͲ"), FileAccess.Write);
                    dw = XpsDocument.CreateXpsDocumentWriter(doc);

                    // WPF elements and PrintDialog are built and used on the application
                    // dispatcher thread; Invoke waits for the lambda to finish, so each file is
                    // written and printed before the next pass starts.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        String texto = "";
                        TextBlock tb;
                        FixedPage canvas;
                        System.Windows.Controls.Image img;

                        string[] comStrings;

                        canvas = new FixedPage();
                        canvas.Width = 190;
                        canvas.Height = 600;

                        // Rewrites the currency field itself, so on the second pass curr_code
                        // already equals the decoded value and the amount lines still pick the
                        // same suffix.
                        if (curr_code == "1")
                        {
                            curr_code = StringDecoder.Decode(":ĵȹ");
                        }

                        /* Receipt header */

                        if (commerce_fuc != "")
                        {
                            // commerce_fuc is split on '.', and the first part prints as the code
                            // and the second as the terminal; for example "12345.1" gives "12345"
                            // and "1", and text with no dot gives no terminal line.
                            comStrings = commerce_fuc.Split('.');
                        }
                        else
                        {
                            comStrings = null;
                        }

                        string cont;
                        Boolean contact;
                        // contactless "0" sets contact true; any other value sets it false, and
                        // cont stays empty either way.
                        if (contactless == "0")
                        {
                            contact = true;
                            cont = "";
                        }
                        else
                        {
                            cont = "";
                            contact = false;
                        }
                        texto = "";
                        // An empty commerce name from the response falls back to the configured
                        // merchant name, for the heading only.
                        if (commerce_name == "")
                        {
                            texto = texto + PaymentBridge.library.Config.merchantName;
                        }
                        else
                        {
                            texto = texto + commerce_name;
                        }

                        if (contact)
                        {
                            // The heading reads accepted when an authorisation number exists or
                            // the payment is cash, and denied otherwise; the two branches differ
                            // only in the text after the tab.
                            if (auth_num.Trim() != "" || pagoEnEfectivo)
                            {
                                texto = texto + "\t" + "" + "" + (type == 1 ? Resources.txtVENTA : Resources.txtDEVOLUCION) + "!" + Resources.txtACEPTADA;
                            }
                            else
                            {
                                texto = texto + "\t" + "" + "" + (type == 1 ? Resources.txtVENTA : Resources.txtDEVOLUCION) + "!" + Resources.txtDENEGADA;
                            }
                        }
                        else
                        {
                            if (auth_num.Trim() != "" || pagoEnEfectivo)
                            {
                                texto = texto + StringDecoder.Decode("\tĈȋ") + (type == 1 ? Resources.txtVENTA : Resources.txtDEVOLUCION) + "!" + Resources.txtACEPTADA;
                            }
                            else
                            {
                                texto = texto + StringDecoder.Decode("\tĈȋ") + (type == 1 ? Resources.txtVENTA : Resources.txtDEVOLUCION) + "!" + Resources.txtDENEGADA;
                            }
                        }

                        // Heading block: bold, centred and 180 wide on the 190-wide page.
                        tb = new TextBlock();
                        tb.FontSize = 15;
                        tb.Text = texto;
                        tb.Width = 180;
                        tb.TextAlignment = TextAlignment.Center;
                        tb.FontWeight = FontWeights.Bold;
                        tb.Margin = new Thickness(0, 5, 0, 0);

                        canvas.Children.Add(tb);
                        // The body text starts again here, beginning with cont and two blank
                        // lines.
                        texto = cont + Environment.NewLine + Environment.NewLine;

                        // The bill number is printed only while PaymentBridge has a current
                        // operation.
                        if (PaymentBridge.operation != null)
                        {
                            texto = (texto + Resources.txtNumTicket + StringDecoder.Decode("8Ĉ") + PaymentBridge.operation.billNum + Environment.NewLine);
                        }

                        texto = (texto + Resources.txtFecha + "" + (dateTicket == "" ? DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss+01:00") : dateTicket) + Environment.NewLine + Environment.NewLine);
                        texto = texto + (commerce_name.Trim() != "" ? Resources.txtNombre + StringDecoder.Decode("<ČȤ̣Тԡ") + commerce_name + Environment.NewLine : "");
                        texto = texto + (commerce_city.Trim() != "" ? Resources.txtCiudad + StringDecoder.Decode("<ČȤ̣Тԡ") + commerce_city + Environment.NewLine : "");
                        // This line and the next rely on comStrings being null when commerce_fuc
                        // was empty.
                        texto = texto + (comStrings != null ? Resources.txtCodigo + StringDecoder.Decode("9ċȈ") + comStrings[0] + Environment.NewLine : "");
                        texto = texto + (comStrings != null && comStrings.Length > 1 ? Resources.txtTerminal + StringDecoder.Decode("8Ĉ") + comStrings[1] + Environment.NewLine : "");
                        // A non-empty card number line also prints the application label on the
                        // line below it.
                        texto = texto + (pan.Trim() != "" ? StringDecoder.Decode("VńɊ̹ЋԈ") + pan + Environment.NewLine + StringDecoder.Decode("\u000BĈ") + app_lbl + Environment.NewLine : "");
                        texto = texto + (aid.Trim() != "" ? StringDecoder.Decode("GŌɀ̹ЋԈ") + aid + Environment.NewLine : "");
                        texto = texto + (HostCode.Trim() != "" ? StringDecoder.Decode("Nņɔ̹ЋԈ") + HostCode + Environment.NewLine : "");
                        texto = texto + (DynamicDataFlag.Trim() != "" ? StringDecoder.Decode("BŁɂ̹ЋԈ") + DynamicDataFlag + Environment.NewLine : "");
                        texto = texto + (trans_id.Trim() != "" ? Resources.txtNumTrans + StringDecoder.Decode("8Ĉ") + trans_id + Environment.NewLine : "");
                        texto = texto + (auth_num.Trim() != "" ? Resources.txtNumAut + StringDecoder.Decode("-ĸȈ") + auth_num + Environment.NewLine : "");
                        // Shown only for non-contact tickets, that is when contactless is not "0".
                        texto = texto + (AuthResponseCode.Trim() != "" && !contact ? Resources.txtRespAut + StringDecoder.Decode("8Ĉ") + AuthResponseCode + Environment.NewLine : "");
                        if (entry_mode.Trim() != "")
                        {
                            String extractedText = entry_mode;

                            // Known entry codes map to localised labels; any other code prints as
                            // received.
                            switch (entry_mode)
                            {
                                case "C":
                                    extractedText = Resources.txtBanda;
                                    break;
                                case "B":
                                    extractedText = Resources.txtChip;
                                    break;
                                case "L":
                                    extractedText = Resources.txtManual;
                                    break;
                                case "O":
                                    extractedText = Resources.txtDefault;
                                    break;
                            }

                            texto = texto + (entry_mode.Trim() != "" ? Resources.txtModoEntrada + StringDecoder.Decode("8Ĉ") + extractedText + Environment.NewLine : "");
                        }

                        if (verif_mode.Trim() != "")
                        {
                            String extractedText = verif_mode;
                            // Verification codes map the same way; "B" and unknown codes print
                            // unchanged, and "Q" prints a fixed decoded text.
                            switch (verif_mode)
                            {
                                case "E":
                                    extractedText = Resources.txtDobleId;
                                    break;
                                case "Q":
                                    extractedText = StringDecoder.Decode("Sŋɏ");
                                    break;
                                case "B":
                                    extractedText = "B";
                                    break;
                                case "R":
                                    extractedText = Resources.txtFirma;
                                    break;
                                case "+":
                                    extractedText = Resources.txtNinguna;
                                    break;
                            }

                            texto = texto + (verif_mode.Trim() != "" ? Resources.txtVerif + StringDecoder.Decode("9ċȈ") + extractedText + Environment.NewLine + Environment.NewLine : "");
                        }
                        texto = texto + Resources.txtImporteEMV + StringDecoder.Decode("9ċȈ") + (double.Parse(amount_emv) / 100).ToString(StringDecoder.Decode("4ĭȲ̱")) + (curr_code == StringDecoder.Decode(":ĵȹ") ? StringDecoder.Decode("\"↭") : StringDecoder.Decode("\"ĥ")) + Environment.NewLine;
                        texto = texto + Resources.txtImporteEfectivo + StringDecoder.Decode("9ċȈ") + (double.Parse(amount_cash) / 100).ToString(StringDecoder.Decode("4ĭȲ̱")) + (curr_code == StringDecoder.Decode(":ĵȹ") ? StringDecoder.Decode("\"↭") : StringDecoder.Decode("\"ĥ")) + Environment.NewLine + Environment.NewLine;
                        texto = texto + Resources.lblImporteTotal + StringDecoder.Decode("9ċȈ") + (double.Parse(amount_total) / 100).ToString(StringDecoder.Decode("4ĭȲ̱")) + (curr_code == StringDecoder.Decode(":ĵȹ") ? StringDecoder.Decode("\"↭") : StringDecoder.Decode("\"ĥ")) + Environment.NewLine;
                        // Change is the sum of the cash and card dispense amounts; for example
                        // "500" and "0" print as 5.
                        texto = texto + Resources.txtImporteCambio + StringDecoder.Decode("9ċȈ") + (((double.Parse(amount_cash_dispense)) + (double.Parse(amount_emv_dispense))) / 100).ToString(StringDecoder.Decode("4ĭȲ̱")) + (curr_code == StringDecoder.Decode(":ĵȹ") ? StringDecoder.Decode("\"↭") : StringDecoder.Decode("\"ĥ")) + Environment.NewLine + Environment.NewLine;

                        // Merchant-copy footer; signature codes "R" and "E" add a customer
                        // signature line, "Q" and "+" add their not-needed notices, and any other
                        // code adds nothing.
                        if (str == StringDecoder.Decode("`ŭɬ"))
                        {
                            texto = texto + Resources.txtCopiaComercio;
                            if (verif_mode == "R" || verif_mode == "E")
                            {
                                texto = texto + "" + Resources.txtFirmaCliente;
                            }
                            else if (verif_mode == "Q")
                            {
                                texto = texto + "" + Resources.txtOPPINFirmaNoNecesaria;
                            }
                            else if (verif_mode == "+")
                            {
                                texto = texto + "" + Resources.txtVerifNoNecesaria;
                            }
                        }
                        else if (str == StringDecoder.Decode("`Ůɨ"))
                        {
                            // Customer copy; a cash payment puts a decoded prefix before the
                            // customer-copy label.
                            if (pagoEnEfectivo)
                            {
                                texto = texto + StringDecoder.Decode("\u000CďȎ̉Јԋ") + Resources.txtCopiaCliente;
                            }
                            else
                            {
                                texto = texto + Resources.txtCopiaCliente;
                            }
                        }

                        // The body block sits 50 units lower so it starts below the heading.
                        tb = new TextBlock();
                        tb.Text = texto;
                        tb.Margin = new Thickness(0, 50, 0, 0);

                        // Measure and Arrange set the block's layout at 180 by 300 before it is
                        // written.
                        var size = new System.Windows.Size(180, 300);
                        tb.Measure(size);
                        tb.Arrange(new System.Windows.Rect(size));
                        tb.UpdateLayout();
                        try
                        { 
                            // Only contact tickets get the image; a failed conversion leaves src
                            // null and the image is skipped, not the receipt.
                            if (contact)
                            {
                                img = new System.Windows.Controls.Image();
                                BitmapImage src = null;

                                try
                                {
                                    var dd = Resources.contactless;
                                    src = PaymentBridge.ConvertImage(dd);
                                }
                                catch (Exception)
                                {
                                }
                                if (src != null)
                                {
                                    img.Source = src;

                                    // The image is drawn at half its source size.
                                    img.Height = img.Source.Height / 2;
                                    img.Width = img.Source.Width / 2;
                                    img.Margin = new Thickness(50, 30, 0, 5);

                                    canvas.Children.Add(img);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            System.Console.Write(ex.Message);
                        }
                        // The body block is added after the optional image, so the image comes
                        // before it in the page's children.
                        canvas.Children.Add(tb);
                        dw.Write(canvas);
                        // The writer must be closed before the same path can be opened for reading
                        // below.
                        doc.Close();
                        //Now print the XpsDocument as many times as you want!
                        PrintDialog pd;
                        XpsDocument readDoc;
                        pd = new PrintDialog();

                        readDoc = null;

                        readDoc = new XpsDocument("" + str + StringDecoder.Decode("*ŻɲͲ"), FileAccess.Read);
                        // Prints printCopies times from the reread file; a failed copy sets
                        // printed false but the loop goes on to the remaining copies.
                        for (int z = 0; z < PaymentBridge.library.Config.printCopies; z++)
                        {
                            try
                            {

                                pd.PrintDocument(readDoc.GetFixedDocumentSequence().DocumentPaginator, "");

                                // After each copy the queue state is logged, the first entry being
                                // "True" when the printer is not out of paper.
                                var r = pd.PrintQueue.IsOutOfPaper;
                                PaymentBridge.library.Log.Write(0, "" + !r);
                                PaymentBridge.library.Log.Write(0, "" + pd.PrintQueue.IsOffline);
                                PaymentBridge.library.Log.Write(0, "" + pd.PrintQueue.IsNotAvailable);
                                PaymentBridge.library.Log.Write(0, "" + pd.PrintQueue.IsPaperJammed);
                                PaymentBridge.library.Log.Write(0, "" + pd.PrintQueue.IsInError);
                                PaymentBridge.library.Log.Write(0, "" + pd.PrintQueue.HasPaperProblem);
                            }
                            catch (Exception ex)
                            {
                                printed = false;
                                PaymentBridge.library.Log.Write(0, "PRINT TICKET FAILED: " + ex.Message);
                            }

                        }

                        readDoc.Close();
                        doc.Close();
                    }));

                    // Whatever copy this pass built, the next pass builds the customer copy.
                    str = StringDecoder.Decode("`Ůɨ");
                }

            }
            catch (Exception ex)
            {
                // Reached by any exception from the setup or a pass; the open document is closed
                // when there is one.
                printed = false;
                PaymentBridge.library.Log.Write(0, "PRINT TICKET FAILED: " + ex.Message);
                if (doc != null)
                {
                    doc.Close();
                }
            }
            return printed;
        }

        /// <summary>
        /// Fills every field from result and returns whether status is exactly "0"; for example
        /// status "5" loads all fields but returns false.
        /// </summary>
        internal Boolean ParseResponse(JToken result)
        {
            this.aid = PaymentBridge.getT2String(result, "aid");
            this.amount_cash = PaymentBridge.getT2String(result, "amount_cash");
            this.amount_cash_dispense = PaymentBridge.getT2String(result, "amount_cash_dispense");
            this.amount_emv = PaymentBridge.getT2String(result, "amount_emv");
            this.amount_emv_dispense = PaymentBridge.getT2String(result, "amount_emv_dispense");
            this.amount_total = PaymentBridge.getT2String(result, "amount_total");
            this.app_lbl = PaymentBridge.getT2String(result, "app_lbl");
            // Several JSON keys differ from the property names: "arc", "bin", "ddf", "hcp" and
            // "set" fill AuthResponseCode, CardBin, DynamicDataFlag, HostCode and Setting.
            this.AuthResponseCode = PaymentBridge.getT2String(result, "arc");
            this.auth_num = PaymentBridge.getT2String(result, "auth_num");
            this.CardBin = PaymentBridge.getT2String(result, "bin");
            this.card_holder = PaymentBridge.getT2String(result, "card_holder");
            this.commerce_bcode = PaymentBridge.getT2String(result, "commerce_bcode");
            this.commerce_city = PaymentBridge.getT2String(result, "commerce_city");
            this.commerce_fuc = PaymentBridge.getT2String(result, "commerce_fuc");
            this.commerce_name = PaymentBridge.getT2String(result, "commerce_name");
            this.contactless = PaymentBridge.getT2String(result, "contactless");
            this.curr_code = PaymentBridge.getT2String(result, "curr_code");
            this.dateTicket = PaymentBridge.getT2String(result, "date");
            if (dateTicket != null && dateTicket != "")
            {
                try
                {
                    // Parsing and then formatting with the same exact format keeps date set only
                    // when dateTicket matches it, such as "05/03/2024 14:30:00+01:00".
                    DateTime date2 = DateTime.ParseExact(dateTicket, "dd/MM/yyyy HH:mm:ss+01:00", CultureInfo.InvariantCulture);
                    this.date = date2.ToString("dd/MM/yyyy HH:mm:ss+01:00");
                }
                catch (Exception)
                {
                    this.date = "";
                }
            }

            this.DynamicDataFlag = PaymentBridge.getT2String(result, "ddf");
            this.entry_mode = PaymentBridge.getT2String(result, "entry_mode");
            this.HostCode = PaymentBridge.getT2String(result, "hcp");
            this.op_num = PaymentBridge.getT2String(result, "op_num");
            this.op_type = PaymentBridge.getT2String(result, "op_type");
            // "Q" means sale and "S" means refund; any other op_type keeps the previous value,
            // which starts as sale.
            if (op_type == "Q")
            {
                type = 1;
            }
            else if (op_type == "S")
            {
                type = 2;
            }


            this.pan = PaymentBridge.getT2String(result, "pan");
            this.Setting = PaymentBridge.getT2String(result, "set");
            this.text = PaymentBridge.getT2String(result, "text");
            this.status = PaymentBridge.getT2String(result, "status");
            this.trans_id = PaymentBridge.getT2String(result, "trans_id");
            this.verif_mode = PaymentBridge.getT2String(result, "verif_mode");

            this.app_lbl = PaymentBridge.getT2String(result, "app_lbl");

            if (status.Equals("0"))
            {

                return true;
            }
            else
            {
                return false;
            }


        }
    }
}
