// Stand-in for the vendor's server, which can't be had here: the licence API (trial, lease,
// release), the update check with its download, and crash reports. It always refuses trials and
// keys, and makes no key, token or signature, so the licence stays in force.
//
//   VendorServer.exe PORT CRASH_FOLDER [UPDATE_FILE UPDATE_VERSION [NOTES]]
//
// It listens on 127.0.0.1:PORT; point AURIDOSE_LICENCE_API at http://127.0.0.1:PORT/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VendorServer
{
    internal static class Program
    {
        private static string crashDir, updateFile, updateVersion, updateNotes = "";
        private static int port, received;

        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: VendorServer.exe PORT CRASH_FOLDER [UPDATE_FILE UPDATE_VERSION [NOTES]]");
                return 2;
            }
            crashDir = args[1];
            if (args.Length >= 4) { updateFile = Path.GetFullPath(args[2]); updateVersion = args[3]; }
            if (args.Length >= 5) updateNotes = args[4];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                try { Answer(c); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
                finally { c.Response.Close(); }
            }
        }

        private static void Answer(HttpListenerContext c)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            string path = c.Request.Url.AbsolutePath.TrimEnd('/');
            string name = path.Substring(path.LastIndexOf('/') + 1);
            Dictionary<string, object> body = null;
            if (c.Request.HttpMethod == "POST")
                using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    try { body = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()); } catch { }
            if (body == null) body = new Dictionary<string, object>();
            Console.WriteLine(c.Request.HttpMethod + " " + path);
            switch (name)
            {
                case "trial":
                    Send(c, 403, new Dictionary<string, object> { { "error", "trial_expired" },
                        { "message", "L'essai gratuit de ce PC est terminé." } });
                    break;
                case "lease":
                    Send(c, 403, new Dictionary<string, object> { { "error", "unknown_key" },
                        { "message", "Clé de licence inconnue. Vérifiez la clé saisie." } });
                    break;
                case "release":
                    Send(c, 200, new Dictionary<string, object>());
                    break;
                case "update":
                    // Without an update of its own, it offers the version the client already has.
                    Send(c, 200, new Dictionary<string, object> {
                        { "version", updateFile != null ? updateVersion : Str(body, "version") },
                        { "notes", updateFile != null ? updateNotes : "" },
                        { "url", updateFile != null ? "http://127.0.0.1:" + port + "/download" : "" } });
                    break;
                case "download":
                    if (updateFile == null || !File.Exists(updateFile)) { Send(c, 404, new Dictionary<string, object>()); break; }
                    byte[] data = File.ReadAllBytes(updateFile);
                    c.Response.ContentType = "application/octet-stream";
                    c.Response.ContentLength64 = data.Length;
                    c.Response.OutputStream.Write(data, 0, data.Length);
                    break;
                case "crash":
                    Directory.CreateDirectory(crashDir);
                    string file = Path.Combine(crashDir, "rapport-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + (++received) + ".txt");
                    File.WriteAllText(file, "Version : " + Str(body, "version") + "\n\n" + Str(body, "report"));
                    Send(c, 200, new Dictionary<string, object>());
                    break;
                default:
                    Send(c, 404, new Dictionary<string, object> { { "error", "not_found" } });
                    break;
            }
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        private static void Send(HttpListenerContext c, int code, Dictionary<string, object> body)
        {
            byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }
    }
}
