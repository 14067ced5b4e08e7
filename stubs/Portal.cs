// Stand-in for the monitor portal and its proxy installation: sets up the proxy folder
// and answers /getuploadid.nor and /deletemonitor.nor for the monitors given at start.
namespace UploadStatus.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;

    public static class Portal
    {
        // mono Portal.exe <proxy folder> <port> <ip>=<software name> ...
        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]), args.Skip(2).ToArray());
            Console.WriteLine("portal serving on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string folder, int port, params string[] monitors)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TorraNex\\Business Monitor Portal"))
                key.SetValue("ProxyInstallPath", folder);
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            File.WriteAllText(Path.Combine(folder, "bin", "AgentEngine.ini"),
                "[info]\nServerHost=127.0.0.1\nUpdatePort=" + port + "\n");
            string input = Path.Combine(folder, "Temp", "InPutFile.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(input));
            if (!File.Exists(input))
                File.WriteAllText(input, "");

            // Each known monitor is {ip, software name, id}; ids count from 1 in the given order.
            List<string[]> known = monitors.Select((m, i) => m.Split(new[] { '=' }, 2).Concat(new[] { (i + 1).ToString() }).ToArray()).ToList();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, known)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, List<string[]> known)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                string query = context.Request.Url.Query.TrimStart('?');
                Dictionary<string, string> values = query.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                    .Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                string ip = values.ContainsKey("ip") ? values["ip"] : "";
                string name = values.ContainsKey("softwarename") ? values["softwarename"] : null;
                string missing = "<error>" + SecurityElement.Escape("no monitor " + (name == null ? "" : name + " ") + "found for " + ip) + "</error>";

                string reply = null;
                if (context.Request.Url.AbsolutePath == "/getuploadid.nor")
                {
                    string[] monitor = known.Find(m => m[0] == ip && m[1] == name);
                    reply = monitor != null ? "<id>" + monitor[2] + "</id>" : missing;
                }
                else if (context.Request.Url.AbsolutePath == "/deletemonitor.nor")
                    reply = known.RemoveAll(m => m[0] == ip && (name == null || m[1] == name)) > 0 ? "<result>success</result>" : missing;

                if (reply == null)
                    context.Response.StatusCode = 404;
                byte[] body = Encoding.UTF8.GetBytes("<reply>" + reply + "</reply>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
