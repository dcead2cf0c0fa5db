// Stand-in for the activation server, a licence server that can't be had: it always refuses.
// It answers each form POST by its field "operation", with the root element the client reads
// for that operation, a ResultCode and a ResultMsg, and never a ValCode.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ActivationServer
{
    public class Server
    {
        public static void Main(string[] args)
        {
            Server.Start(args[0], operation => Console.WriteLine("Request: " + operation));
            Console.WriteLine("Activation server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves on the prefix (e.g. http://127.0.0.1:8731/) until the listener is closed; tells each request's operation.
        public static HttpListener Start(string prefix, Action<string> onRequest)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), onRequest);
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();

            return listener;
        }

        private static void Answer(HttpListenerContext context, Action<string> onRequest)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            string operation = String.Empty;
            foreach (string field in body.Split('&'))
            {
                if (field.StartsWith("operation="))
                {
                    operation = Uri.UnescapeDataString(field.Substring("operation=".Length));
                }
            }

            onRequest(operation);

            string root = "ActivationResult", code = "200", message = "Invalid activation code";
            switch (operation)
            {
                case "ActCodeBySerial":
                    code = "253";
                    message = "Invalid serial number";
                    break;
                case "QueryByInstallID":
                    code = "205";
                    message = "Installation ID not found";
                    break;
                case "QueryBySerialNo":
                    root = "QueryResult";
                    code = "260";
                    message = "Invalid product ID, model or serial number";
                    break;
                case "Deactivate":
                    root = "DeactivateResult";
                    code = "270";
                    message = "Activation code not found";
                    break;
                case "UpdateInstallID":
                    root = "UpdateResult";
                    code = "280";
                    message = "Invalid activation code or installation ID";
                    break;
            }

            byte[] answer = Encoding.UTF8.GetBytes(String.Format("<{0}><ResultCode>{1}</ResultCode><ResultMsg>{2}</ResultMsg></{0}>", root, code, message));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
