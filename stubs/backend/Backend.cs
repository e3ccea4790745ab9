// Stands in for the payment backend (not to be had) that the terminal service (003) reports each cash
// payment to over HTTP (PaymentHelpers.SendPaymentRequest, to the endpoint in its settings): takes each
// report posted to its prefix, keeps it, and answers with a JSON object, which the service reads as taken.
// Run: mono Backend.exe [prefix], e.g. http://127.0.0.1:8080/ (the default); it prints each report.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public class Backend
{
    public readonly ConcurrentQueue<string> Reports = new ConcurrentQueue<string>();
    private readonly HttpListener listener = new HttpListener();

    public Backend(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                Reports.Enqueue(reader.ReadToEnd());
            byte[] answer = Encoding.UTF8.GetBytes("{}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }

    public static void Main(string[] args)
    {
        Backend backend = new Backend(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/");
        string report;
        while (true)
        {
            while (backend.Reports.TryDequeue(out report))
                Console.WriteLine(report);
            Thread.Sleep(100);
        }
    }
}
