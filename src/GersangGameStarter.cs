/*
 * Runs a short-lived local launcher that listens for WebSocket connections on loopback port 1818,
 * reads tab-separated login fields sent by a page whose Origin header matches the configured
 * value, and starts the game executable with those fields as arguments. Main starts the listener
 * and an accept loop, then cancels the loop after ten seconds. Each accepted socket is handled on
 * its own task, and its messages fill four static fields in order. Once the server, ID and
 * password are set, the install folder is read from the current user's registry and Run.exe is
 * launched. Outcomes, including success, travel back to the handler as StarterException codes,
 * which decide whether the process exits or shows a message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using vtortola.WebSockets;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Threading;
using System.Configuration;
using vtortola.WebSockets.Http;

namespace GersangGameStarter
{
    /// <summary>
    /// Carries an outcome code rather than only an error, so the connection handler can unwind to a
    /// single place that decides how the process ends.
    /// </summary>
    public class StarterException : Exception
    {
        public StarterException(E_Exception _enumVal ,string _strInstallPath = null)
        {
            this.starterException = _enumVal;
            this.InstallPath = _strInstallPath;
        }

        public enum E_Exception
        {
            E_NoError,
            E_NoPath,
            E_End,
        }

        public E_Exception starterException { get; set; }
        /// <summary>
        /// Set only when Run.exe is missing; a missing registry key or value leaves it null, so the
        /// message then shows no path.
        /// </summary>
        public string InstallPath { get; set; }
    }

    
    class Program
    {
        /// <summary>
        /// Shared by every connection, reset when each connection starts and filled by
        /// SetLoginKeyValue.
        /// </summary>
        public static string m_strID;
        public static string m_strPW;
        public static string m_strServer;
        public static string m_strAccountID;
        static void Main(string[] args)
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                CancellationTokenSource cancellation = new CancellationTokenSource();
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 1818);
                var options = new WebSocketListenerOptions();
                // The handshake is accepted only when the request's Origin header equals the
                // "Origin" app setting.
                options.HttpAuthenticationHandler = (request, response) => Task.FromResult(request.Headers[RequestHeader.Origin] == ConfigurationManager.AppSettings["Origin"]);
                var rfc6455 = new vtortola.WebSockets.Rfc6455.WebSocketFactoryRfc6455();
                options.Standards.Add(rfc6455);
                WebSocketListener server = new WebSocketListener(endpoint, options);
                // Blocks until the listener is started, so the accept loop never runs against an
                // unstarted listener.
                server.StartAsync().GetAwaiter().GetResult();
                Task serverTask = Task.Run(() => AcceptWebSocketClientsAsync(server, cancellation.Token));
                // Clients have a 10000 ms window; a successful launch ends the process sooner
                // through Environment.Exit.
                Thread.Sleep(10000);
                cancellation.Cancel();

                // Returns once the accept loop sees cancellation; connection tasks are not awaited
                // here.
                serverTask.Wait();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                Environment.Exit(0);
            }
        }

        private static async Task AcceptWebSocketClientsAsync(WebSocketListener server, CancellationToken token)
        {
            // Any accept failure, including the cancellation itself, is swallowed, and the token
            // is checked again before the next accept.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    WebSocket ws = await server.AcceptWebSocketAsync(token).ConfigureAwait(false);
                    if (ws == null)
                        continue;
                    // Not awaited, so the loop goes straight back to accepting while this
                    // connection is served.
                    Task.Run(() => HandleConnectionAsync(ws, token));
               }
                catch (Exception)
                { }
            }
        }
        private static async Task HandleConnectionAsync(WebSocket ws, CancellationToken cancellation)
        {
            try
            {
                // Starts each connection with empty fields; being static, they are shared with any
                // other connection running at the same time.
                m_strServer = m_strID = m_strPW = m_strAccountID = null;
                while (ws.IsConnected && !cancellation.IsCancellationRequested)
                {
                    string msg = await ws.ReadStringAsync(cancellation).ConfigureAwait(false);
                    // A null read means the peer closed the socket, so the loop ends without
                    // launching.
                    if (msg == null)
                        break;

                    // Fields accumulate across messages: "main\tuser" followed by "pw" sets the
                    // server, then the ID, then the password.
                    SetLoginKeyValue(msg);

                    if (IsKeyNotNull())
                    {
                        FindGamePathRegistry(m_strServer);
                        if (ws != null)
                        {
                            await ws.WriteStringAsync("OK", cancellation).ConfigureAwait(false);
                            await ws.CloseAsync().ConfigureAwait(false);
                            ws.Dispose();
                        }
                        // Success is signalled by throwing, so control reaches the E_NoError case,
                        // which exits the process.
                        throw new StarterException(StarterException.E_Exception.E_NoError); 
                    }
                }
            }
            catch (StarterException error)
            {
                switch (error.starterException)
                {
                    case StarterException.E_Exception.E_NoError:
                        {
                            // Exit ends the whole process, the listener included.
                            Environment.Exit(0);
                            break;
                        }
                    case StarterException.E_Exception.E_NoPath:
                        {
                           MessageBox.Show("Please Check InstallPath \n" + error.InstallPath, "Gersang Starter");
                           Environment.Exit(0);
                           break;
                        }
                }
            }
            catch (Exception e)
            {
                 // Reached on read, write or process-start failures; the socket close is attempted
                 // but not awaited.
                 MessageBox.Show("Please Login Again");
                try
                {
                    ws.CloseAsync();
                }
                catch
                { }
            }
            finally
            {
                ws.Dispose();

            }
        }
        /// <summary>
        /// Splits on tabs and gives each piece to the first still-null field in the order server,
        /// ID, password, account ID. Pieces beyond the fourth are ignored, and empty pieces become
        /// empty strings, not null. For example, "main\tabc\tpw" sets the server "main", the ID
        /// "abc" and the password "pw", and leaves the account ID null.
        /// </summary>
        private static void SetLoginKeyValue(string _strKey)
        {
            string[] stringSeparators = new string[] { "\t" };

            string[] fields = _strKey.Split(stringSeparators, StringSplitOptions.None);
            foreach (string _strMessage in fields)
            {
                if (m_strServer == null)
                {
                    m_strServer = _strMessage;
                    continue;
                }
                if (m_strID == null)
                {
                    m_strID = _strMessage;
                    continue;
                }
                if (m_strPW == null)
                {
                    m_strPW = _strMessage;
                    continue;
                }
                if (m_strAccountID == null)
                {
                    m_strAccountID = _strMessage;
                    continue;
                }
            }
        }
        /// <summary>
        /// The account ID is optional, so it is not checked here.
        /// </summary>
        private static bool IsKeyNotNull()
        {
            if (m_strServer == null)
                return false;
            if (m_strID == null)
                return false;
            if (m_strPW == null)
                return false;

            return true;
        }
        /// <summary>
        /// Maps the server type to a registry location. "main", "test" and "inak" share one key and
        /// read the values InstallPath, TestPath and RNDPath. Any other type, such as "foo", opens
        /// a subkey named after it and reads its InstallPath value.
        /// </summary>
        private static void FindGamePathRegistry(string _strServerType)
        {
            string path;
            string valueName;
            switch (_strServerType)
            {
                case "main":
                    {
                        path = "Software\\Dralerel\\Gersang\\Korean";
                        valueName = "InstallPath";
                        break;
                    }
                case "test":
                    {
                        path = "Software\\Dralerel\\Gersang\\Korean";
                        valueName = "TestPath";
                        break;
                    }
                case "inak":
                    {
                        path = "Software\\Dralerel\\Gersang\\Korean";
                        valueName = "RNDPath";
                        break;
                    }
                default:
                    {
                        path = "Software\\Dralerel\\Gersang\\";
                        path += _strServerType;
                        valueName = "InstallPath";
                        break;
                    }
            }

            RegistryKey rk = Registry.CurrentUser.OpenSubKey(path);
            
            // OpenSubKey yields null when the key is absent, which ends as a missing-path message
            // without a path.
            if (rk == null)
                throw new StarterException(StarterException.E_Exception.E_NoPath);
            var installPath = rk.GetValue(valueName);
            rk.Close();
            if (installPath == null)
                throw new StarterException(StarterException.E_Exception.E_NoPath);
            // The value is concatenated as text, so "C:\Game" becomes "C:\Game\Run.exe".
            string realGamePath = installPath + @"\Run.exe";
            var fileInfo = new FileInfo(realGamePath);
            if (!fileInfo.Exists)
                throw new StarterException(StarterException.E_Exception.E_NoPath, realGamePath);

            Process GameExecute = new Process();
            // Arguments are joined with tabs, giving three fields when an account ID was sent and
            // two when it was not.
            if (m_strAccountID != null)
            {
                GameExecute.StartInfo.Arguments = m_strID + "\t" + m_strPW + "\t" + m_strAccountID;
            }
            else
            {
                GameExecute.StartInfo.Arguments = m_strID + "\t" + m_strPW;
            }

            GameExecute.StartInfo.FileName = realGamePath;
            GameExecute.StartInfo.CreateNoWindow = true;
            GameExecute.Start();
        }
    }
}
