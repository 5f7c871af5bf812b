// Stand-in for the host registry server: answers GET /api/hosts?tenant=..&isenabled=.. on
// localhost with the hosts of a JSON hosts file (read at each request) whose Tenant and, where
// isenabled is given, IsEnabled match. Any other path gets 404.
namespace Torvonix.HostRegistry
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Program class
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves the hosts file until the process ends
        /// </summary>
        /// <param name="args">port and hosts file</param>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Host registry stand-in on http://localhost:{0}/api/hosts", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening and answers requests on a background thread
        /// </summary>
        /// <param name="port">port</param>
        /// <param name="hostsFile">hosts file</param>
        /// <returns>the listener; stopping it ends the serving</returns>
        public static HttpListener Start(int port, string hostsFile)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Answer(listener.GetContext(), hostsFile);
                    }
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string hostsFile)
        {
            using (HttpListenerResponse response = context.Response)
            {
                if (context.Request.Url.AbsolutePath != "/api/hosts")
                {
                    response.StatusCode = 404;
                    return;
                }

                string tenant = context.Request.QueryString["tenant"];
                string isEnabled = context.Request.QueryString["isenabled"];
                JArray hosts = new JArray(JArray.Parse(File.ReadAllText(hostsFile)).Where(host =>
                    (string)host["Tenant"] == tenant
                    && (isEnabled == null || (bool)host["IsEnabled"] == bool.Parse(isEnabled))));
                byte[] body = Encoding.UTF8.GetBytes(hosts.ToString());
                response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
