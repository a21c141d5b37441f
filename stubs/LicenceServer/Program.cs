// Stand-in for the vendor's licence server: a small HTTP server on 127.0.0.1 that takes the
// registration POST and always refuses the key, answering as the installer expects: JSON with
// success 0 and a message. Nothing makes it accept a key. Usage: LicenceServer.exe <port>
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenceServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                }
                byte[] answer = Encoding.UTF8.GetBytes("{\"success\":0,\"message\":\"Licence key not recognised\"}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
