// Stand-in for FloatTray's licence server (the /api/desktop/ service behind LicenseClient.Api),
// which can't be had here. It refuses every request with 403 and an error body: it never issues
// a licence, trial, key, order or signature. Point FloatTray at it with FLOATTRAY_LICENSE_API.
using System;
using System.Net;
using System.Text;

namespace SelraRix.FloatTray.LicenseServer
{
    public static class Program
    {
        const string Refusal = "{\"error\": \"This stand-in licence server refuses every request.\"}";

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5087/api/desktop/";
            HttpListener listener = Start(prefix);
            Console.WriteLine("Refusing every licence request at " + prefix);
            Serve(listener);
        }

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return listener;
        }

        public static void Serve(HttpListener listener)
        {
            byte[] body = Encoding.UTF8.GetBytes(Refusal);
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
