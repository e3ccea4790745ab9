using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Xunit;

// SelnoLia's PIN and barcode rules live in its WPF screens (MainWindow, TPVBarcode), which Mono cannot load;
// like the client library's tests these run where WPF is installed and are skipped elsewhere. The screens are
// never constructed: the tests work on uninitialized instances, reached by reflection (the tests project
// holds no WPF references).
public class SelnoLiaTests
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly Assembly SelnoLia = Assembly.Load("SelnoLia");

    static object Screen(string name)
    {
        return FormatterServices.GetUninitializedObject(SelnoLia.GetType("SelnoLia." + name, true));
    }

    static object Call(object o, string method, params object[] args)
    {
        try
        {
            return o.GetType().GetMethod(method, Members).Invoke(o, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    static object Field(object o, string name, object value = null)
    {
        FieldInfo field = o.GetType().GetField(name, Members);
        if (value != null)
            field.SetValue(o, value);
        return field.GetValue(o);
    }

    static object Control(string type, string property, object value)
    {
        object control = Activator.CreateInstance(Type.GetType("System.Windows.Controls." + type + ", PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", true));
        control.GetType().GetProperty(property).SetValue(control, value);
        return control;
    }

    [WpfFact]
    public void PinIsStoredEncryptedAndOnlyTheRightPinMatches()
    {
        object window = Screen("MainWindow");
        string stored = (string)Call(window, "codePassword", "1234");
        Assert.NotEqual("1234", stored);
        Assert.True("1234" == (string)Call(window, "decodePassword", stored));
        Assert.False("4321" == (string)Call(window, "decodePassword", stored));
    }

    // Reads a scanned code (or, through the pay button's handler, a typed one) on an STA thread. The screen's
    // request file path is left unset, so a code that reaches the payment stops there, before LorroZa is started.
    static object Scan(string code, string method = "procesarBarcode", params object[] args)
    {
        object tpv = null;
        Exception error = null;
        var thread = new Thread(() =>
        {
            try
            {
                tpv = Screen("TPVBarcode");
                Field(tpv, "txtImporte", Control("TextBox", "Text", code));
                Field(tpv, "lblMessage", Control("Label", "Content", ""));
                Call(tpv, method, args);
            }
            catch (ArgumentNullException) { }
            catch (Exception e) { error = e; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null)
            throw error;
        return tpv;
    }

    [WpfFact]
    public void BarcodeGivesTerminalTicketAndAmountByItsPrefix()
    {
        object code21 = Scan("2107123012509");
        Assert.Equal(new object[] { "07", "123", 1250 }, new[] { Field(code21, "terminal"), Field(code21, "ticket"), Field(code21, "importeCent") });
        object code22 = Scan("220712345600990");
        Assert.Equal(new object[] { "07", "123456", 990 }, new[] { Field(code22, "terminal"), Field(code22, "ticket"), Field(code22, "importeCent") });
    }

    [WpfFact]
    public void PayButtonPaysTheCodeTypedInTheField()
    {
        object tpv = Scan("2107123012509", "btnPagar_Click", null, null);
        Assert.Equal(new object[] { "07", "123", 1250 }, new[] { Field(tpv, "terminal"), Field(tpv, "ticket"), Field(tpv, "importeCent") });
        object field = Field(tpv, "txtImporte");
        Assert.Equal("2107123012509", field.GetType().GetProperty("Text").GetValue(field));
    }

    [WpfFact]
    public void TooShortOrUnknownBarcodeIsRefused()
    {
        FieldInfo form = SelnoLia.GetType("SelnoLia.MainWindow").GetField("form");
        form.SetValue(null, Screen("MainWindow"));
        try
        {
            foreach (string code in new[] { "21071230", "2307123012509" })
            {
                object tpv = Scan(code);
                object label = Field(tpv, "lblMessage");
                Assert.Equal(SelnoLia.GetType("SelnoLia.Properties.Resources").GetProperty("txtCodigoBarrasIncorrecto", Members).GetValue(null), label.GetType().GetProperty("Content").GetValue(label));
                Assert.Equal(0, Field(tpv, "importeCent"));
            }
        }
        finally
        {
            form.SetValue(null, null);
        }
    }
}
