// Stand-in for the PowerChute Business Edition web server, which the agent plug-in reads. The UPS device
// behind it is not rebuilt: its status text and runtime come from a state file, read again on every
// request, so a tester changes the UPS by editing that file. It serves what the agent asks for: the
// login form's POST /j_security_check, which hands out a session key in its frameset, and the pages
// /original;KEY and /status;KEY for keys it handed out.
// Usage: mono PowerChuteWeb.exe <port> <user> <password> <state file>
// State file: two lines, "status=On Line" (or "On Battery", ...) and "runtime=<minutes>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace PowerChuteWeb
{
    static class Program
    {
        static readonly HashSet<string> sessionKeys = new HashSet<string>();
        static string userName;
        static string password;
        static string stateFile;

        static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: PowerChuteWeb.exe <port> <user> <password> <state file>");
                Environment.Exit(2);
            }
            userName = args[1];
            password = args[2];
            stateFile = args[3];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("PowerChute Business Edition stand-in listening on http://127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context)
        {
            string path = context.Request.RawUrl;
            string method = context.Request.HttpMethod;
            if (method == "POST" && path == "/j_security_check")
            {
                string form = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var fields = HttpUtility.ParseQueryString(form);
                if (fields["j_username"] != userName || fields["j_password"] != password)
                {
                    Send(context, "<html><head><title>Log On</title></head><body>\r\n<p class=\"error\">That is not a valid username and password.</p>\r\n</body></html>\r\n");
                    return;
                }
                string key = Guid.NewGuid().ToString("N");
                lock (sessionKeys)
                {
                    sessionKeys.Add(key);
                }
                Send(context, "<html>\r\n<head>\r\n<title>PowerChute Business Edition</title>\r\n</head>\r\n<frameset rows=\"100%\">\r\n<frame src=\"/original;" + key + "\" name=\"main\">\r\n</frameset>\r\n</html>\r\n");
                return;
            }

            string[] page = path.TrimStart('/').Split(new[] { ';' }, 2);
            bool knownKey;
            lock (sessionKeys)
            {
                knownKey = page.Length == 2 && sessionKeys.Contains(page[1]);
            }
            if (method != "GET" || !knownKey || (page[0] != "original" && page[0] != "status"))
            {
                context.Response.StatusCode = 404;
                Send(context, "<html><body>Not Found</body></html>\r\n");
                return;
            }
            if (page[0] == "original")
            {
                Send(context, "<html>\r\n<head><title>PowerChute Business Edition</title></head>\r\n<frameset cols=\"20%,80%\">\r\n<frame src=\"/menu;" + page[1] + "\">\r\n<frame src=\"/status;" + page[1] + "\">\r\n</frameset>\r\n</html>\r\n");
                return;
            }

            Dictionary<string, string> state = ReadState();
            StringBuilder status = new StringBuilder();
            status.Append("<html>\r\n<head><title>Device Status</title></head>\r\n<body>\r\n<table>\r\n");
            AppendRow(status, "Device Status", state["status"]);
            AppendRow(status, "Runtime Remaining", int.Parse(state["runtime"]) + " minutes");
            status.Append("</table>\r\n</body>\r\n</html>\r\n");
            Send(context, status.ToString());
        }

        static Dictionary<string, string> ReadState()
        {
            Dictionary<string, string> state = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(stateFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    state[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return state;
        }

        static void AppendRow(StringBuilder page, string label, string value)
        {
            page.Append("<tr>\r\n<td class=\"label\">" + label + "</td>\r\n<td class=\"separator\">:</td>\r\n");
            page.Append("<td class=\"value\">" + HttpUtility.HtmlEncode(value).Replace(" ", "&nbsp;") + "</td>\r\n</tr>\r\n");
        }

        static void Send(HttpListenerContext context, string html)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=UTF-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
