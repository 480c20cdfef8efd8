// Stand-in for the LAVIE Wiz / SmartUpdate REST server (LavieWizConfig.API_HOST).
// Serves, from its data folder, the XML answers of every rest/... path that APISettings builds,
// the package and image files (files/NAME) and the install-result page (installResult).
// In served XML, {host} stands for this server's own base URL.
// Every request goes to requests.log and every queryResult to queryResults.log in the data folder;
// while a file named "unavailable" is in the data folder, every rest/ call answers 503.
//   data/profile/default.xml, data/profile/<model>.xml   lookupProfile (…/WMI/Win32_ComputerSystem[/maker/model/lang]/)
//   data/ProfileState.xml                                getProfileState
//   data/CheckList.xml, data/GiftCheckList.xml           getChecklistByProfileID (?category=laviegift)
//   data/updaters/<id>.xml, data/gifts/<id>.xml          lookupUpdaterByID, lookupLavieGiftByID
//   data/SelfUpdater.xml                                 lookupUpdaterByComponentID
// Usage: mono UpdateServer.exe DATA_FOLDER PORT
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace LavieWiz.Stubs
{
    public class UpdateServer : IDisposable
    {
        readonly HttpListener _Listener = new HttpListener();
        readonly string _Data;

        public string BaseUrl { get; }

        public UpdateServer(string data, int port)
        {
            _Data = Path.GetFullPath(data);
            BaseUrl = $"http://localhost:{port}";
            _Listener.Prefixes.Add(BaseUrl + "/");
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            using (var server = new UpdateServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine($"update server at {server.BaseUrl}, data {server._Data}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _Listener.GetContext(); } catch (Exception) { return; }
                try { Answer(ctx); } catch (Exception) { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            var url = ctx.Request.Url;
            var path = Uri.UnescapeDataString(url.AbsolutePath).Trim('/');
            var parts = path.Split('/');
            var query = ctx.Request.QueryString;
            lock (this) File.AppendAllText(Path.Combine(_Data, "requests.log"), url.PathAndQuery + "\n");

            string file = null;
            if (parts[0] == "rest")
            {
                if (File.Exists(Path.Combine(_Data, "unavailable")))
                {
                    ctx.Response.StatusCode = 503;
                    return;
                }
                switch (parts[1])
                {
                    case "lookupProfile":   // rest/lookupProfile/VER/WMI/Win32_ComputerSystem[/maker/model/lang]
                        file = Path.Combine(_Data, "profile", (parts.Length > 6 && parts[6] != "" ? parts[6] : "default") + ".xml");
                        if (!File.Exists(file)) file = Path.Combine(_Data, "profile", "default.xml");
                        break;
                    case "getProfileState":
                        file = Path.Combine(_Data, "ProfileState.xml");
                        break;
                    case "getChecklistByProfileID":
                        file = Path.Combine(_Data, query["category"] == "laviegift" ? "GiftCheckList.xml" : "CheckList.xml");
                        break;
                    case "lookupUpdaterByID":
                        file = Path.Combine(_Data, "updaters", parts[3] + ".xml");
                        break;
                    case "lookupLavieGiftByID":
                        file = Path.Combine(_Data, "gifts", parts[3] + ".xml");
                        break;
                    case "lookupUpdaterByComponentID":
                        file = Path.Combine(_Data, "SelfUpdater.xml");
                        break;
                    case "queryResult":
                    case "queryResultLavieGift":
                        lock (this) File.AppendAllText(Path.Combine(_Data, "queryResults.log"), url.PathAndQuery + "\n");
                        return;
                }
                if (file == null || !File.Exists(file))
                {
                    ctx.Response.StatusCode = 204;
                    return;
                }
                Send(ctx, "text/xml", Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{host}", BaseUrl)));
            }
            else if (parts[0] == "files" && File.Exists(file = Path.Combine(_Data, "files", parts.Last())))
            {
                Send(ctx, "application/octet-stream", File.ReadAllBytes(file));
            }
            else if (parts[0] == "installResult")
            {
                Send(ctx, "text/html", Encoding.UTF8.GetBytes("<html><body>インストール結果</body></html>"));
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        static void Send(HttpListenerContext ctx, string type, byte[] body)
        {
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _Listener.Close();
        }
    }
}
