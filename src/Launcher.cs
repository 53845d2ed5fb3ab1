/*
 * Serves four embedded web resources from a loopback HTTP server and shows them in a Chrome app
 * window, with a tray icon to reopen the window or stop. A SHA-256 hash of the resources yields a
 * build id and a port, so each distinct content set gets its own mutex name and port. Main takes a
 * named mutex: a second instance of the same build only opens the window and returns. The first
 * instance starts the listener, an accept thread that hands each connection to Serve on the thread
 * pool, and the tray, then runs a message loop until Exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
    /// <summary>
    /// Computed once during type initialization, before Main runs, so a missing resource fails the
    /// whole program at startup.
    /// </summary>
    private static readonly byte[] ContentHash = HashContent();
    private static readonly string BuildId = BitConverter.ToString(ContentHash).Replace("-", "").Substring(0, 16);
    /// <summary>
    /// The first two hash bytes form a big-endian value from 0 to 65535, and the modulo maps it
    /// into ports 20000–39999; bytes 0xAB, 0xCD give 43981 % 20000 = 3981, so port 23981.
    /// </summary>
    private static readonly int Port = 20000 + (((ContentHash[0] << 8) | ContentHash[1]) % 20000);
    private static readonly string Url = "http://localhost:" + Port + "/";
    private static TcpListener listener;
    private static NotifyIcon tray;

    private static byte[] HashContent() {
        using (MemoryStream content = new MemoryStream())
        using (SHA256 sha = SHA256.Create()) {
            // The resources are concatenated in this fixed order with no separators. The list must
            // match the allowed list in Serve.
            string[] names = { "index.html", "app.js", "protocol.mjs", "style.css" };
            foreach (string name in names) {
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("web." + name)) {
                    input.CopyTo(content);
                }
            }
            return sha.ComputeHash(content.ToArray());
        }
    }

    /// <summary>
    /// Checks the three install roots in order and returns the first chrome.exe found; the
    /// exception message reaches the user through Main's catch.
    /// </summary>
    private static string Chrome() {
        string[] roots = {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        foreach (string root in roots) {
            string path = Path.Combine(root, "Google\\Chrome\\Application\\chrome.exe");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("Please install Google Chrome to use Bluetooth.");
    }

    private static void Open() {
        Process.Start(Chrome(), "--app=" + Url);
    }

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        bool owner;
        using (Mutex mutex = new Mutex(true, @"Local\APP_DRANOTIA_BT_Windows_Launcher_" + BuildId, out owner)) try {
            // Not owning the mutex means a same-build instance is already serving, so only a
            // window is opened.
            if (!owner) { Open(); return; }
            bool serverOnly = Array.IndexOf(args, "--server-only") >= 0;
            // Called only for its exception, so a missing Chrome is reported before the server
            // starts; --server-only skips this and the final Open.
            if (!serverOnly) Chrome();
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // listener.Stop in the finally makes AcceptTcpClient throw, which ends this loop; the
            // background flag keeps the thread from holding the process open.
            new Thread(delegate (){try{while(true){TcpClient client=listener.AcceptTcpClient();ThreadPool.QueueUserWorkItem(delegate(object _){Serve(client);});}}catch(SocketException){}catch(ObjectDisposedException){}}){IsBackground=true}.Start();
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open APP-DRANOTIA", null, delegate(object sender, EventArgs e){ Open(); });
            // ExitThread ends Application.Run, after which the finally disposes the tray, stops
            // the listener and releases the mutex.
            menu.Items.Add("Exit / Stop server", null, delegate(object sender, EventArgs e){ Application.ExitThread(); });
            tray = new NotifyIcon{Icon=System.Drawing.SystemIcons.Application,Text="APP-DRANOTIA 3D / "+BuildId.Substring(0,6),ContextMenuStrip=menu,Visible=true};
            tray.DoubleClick += delegate(object sender,EventArgs e){Open();};
            if (!serverOnly) Open();
            Application.Run();
        } catch (Exception error) { MessageBox.Show(error.Message, "APP-DRANOTIA", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { if (tray!=null) tray.Dispose(); if (listener!=null) listener.Stop(); if(owner) mutex.ReleaseMutex(); }
    }

    private static void Serve(TcpClient client) {
        using (client)
        try
        {
        // Three-second timeouts keep a stalled client from holding a pool thread.
        client.ReceiveTimeout = 3000; client.SendTimeout = 3000;
        using (NetworkStream stream = client.GetStream())
        using (MemoryStream header = new MemoryStream()) {
            int b; int matched = 0; byte[] end = { 13, 10, 13, 10 };
            while (header.Length < 8192 && (b = stream.ReadByte()) >= 0) {
                header.WriteByte((byte)b);
                // matched counts how much of CRLF CRLF has been seen; on a mismatch a CR restarts
                // at 1, so "\r\n\r\r\n\r\n" still reaches 4.
                matched = b == end[matched] ? matched + 1 : (b == 13 ? 1 : 0);
                if (matched == 4) break;
            }
            // A header over 8192 bytes or a closed stream gets no reply.
            if (matched != 4) return;
            string[] request = Encoding.ASCII.GetString(header.ToArray()).Split('\n')[0].Trim().Split(' ');
            if (request.Length < 2) return;
            string method = request[0], path = request[1].Split('?')[0];
            if (path == "/") path = "/index.html";
            string file = null;
            string[] allowed = { "index.html", "app.js", "protocol.mjs", "style.css" };
            // Only these exact paths map to a resource; any other path, including nested or
            // encoded ones, gets 404.
            foreach (string allow in allowed) if (path == "/" + allow) file = allow;
            string status; byte[] body; string type = "text/plain; charset=utf-8";
            // The method is checked first, so a POST to an unknown path gets 405, not 404.
            if (method != "GET" && method != "HEAD") { status = "405 Method Not Allowed"; body = Encoding.UTF8.GetBytes("Method not allowed"); }
            else if (file == null) { status = "404 Not Found"; body = Encoding.UTF8.GetBytes("Not found"); }
            else {
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("web." + file))
                using (MemoryStream response = new MemoryStream()) { input.CopyTo(response); body = response.ToArray(); }
                status = "200 OK"; type = file.EndsWith("html") ? "text/html; charset=utf-8" : (file.EndsWith("css") ? "text/css; charset=utf-8" : "text/javascript; charset=utf-8");
            }
            // HEAD gets the same Content-Length as GET without the body; Connection: close matches
            // serving one request per connection.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nX-APP-DRANOTIA-Build: " + BuildId + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            if (method != "HEAD") stream.Write(body, 0, body.Length);
        }
        }
        catch(IOException){}catch(SocketException){}
    }
}
