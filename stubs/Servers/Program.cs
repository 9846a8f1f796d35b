// Stand-in for the licence server and the update server, which are outside this project.
// Licence part: GET /api/licence/token refuses every request (InvalidKey with a message); it
// signs nothing and issues no token. Update part: GET /api/update/latest answers the newest
// version and its download address, read from the file given on the command line at each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace MiteFenServers
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono MiteFenServers.exe PORT UPDATE-FILE");
                return 2;
            }
            string updateFile = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            string prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, updateFile);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        static void Answer(HttpListenerContext context, string updateFile)
        {
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
            if (path == "/api/licence/token")
            {
                // The client reads TokenResponse: no token, InvalidKey and the message it shows.
                Send(context, 200, new { token = (object)null, errorMessage = "The activation key is not valid.", invalidKey = true });
            }
            else if (path == "/api/update/latest")
            {
                Dictionary<string, string> values;
                try
                {
                    values = ReadUpdateFile(updateFile);
                }
                catch (Exception ex)
                {
                    Send(context, 500, new { error = ex.Message });
                    return;
                }
                if (!values.ContainsKey("version") || !values.ContainsKey("download"))
                    Send(context, 500, new { error = updateFile + " must name version and download" });
                else
                    Send(context, 200, new { version = values["version"], download = values["download"] });
            }
            else
            {
                Send(context, 404, new { error = "not found: " + path });
            }
        }

        // Lines "name=value"; blank lines and lines starting with '#' are skipped.
        static Dictionary<string, string> ReadUpdateFile(string file)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.Length == 0 || text.StartsWith("#") || equals < 1) continue;
                values[text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
            }
            return values;
        }

        static void Send(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
