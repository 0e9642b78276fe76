using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace GersangGameStarter.Tests
{
    // One class: every test starts the starter on its one port, so none may run at once.
    public class StarterTests : IDisposable
    {
        const string KoreanKey = "Software\\Dralerel\\Gersang\\Korean";
        static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the test build output, so the stub folder is found wherever the
        /// repository is checked out.
        /// </summary>
        static readonly string GameFolder = Path.GetFullPath(Path.Combine(BuildFolder, "../../../../stubs/game"));

        Process starter;
        /// <summary>
        /// Sent as the Origin header on every connect; only the cross-origin test changes it.
        /// </summary>
        string origin = "http://127.0.0.1:8000";

        /// <summary>
        /// xUnit makes a new instance per test and disposes it afterwards, so each test starts with
        /// no starter running and no registered folder. Passing false makes the delete a no-op when
        /// the tree is absent.
        /// </summary>
        public void Dispose()
        {
            if (starter != null && !starter.HasExited)
                starter.Kill();
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Dralerel", false);
            Registry.CurrentUser.Flush();
        }

        // Leaves the one value registered, so that each launch can come only from it.
        static void Register(string keyPath, string valueName)
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Dralerel", false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                key.SetValue(valueName, GameFolder);
            Registry.CurrentUser.Flush();
        }

        Process StartStarter()
        {
            // The path is quoted so a build folder with spaces stays one argument. UseShellExecute
            // must be false for the output redirect and the environment variable to apply.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildFolder, "GersangGameStarter.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all has mono match Windows-style paths without regard to case or slash
            // direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return starter = Process.Start(info);
        }

        async Task<ClientWebSocket> Connect()
        {
            // Attempts 0 to 49 are retried 100 ms apart while the starter opens its listener. On
            // attempt 50 the filter fails and the WebSocketException escapes, which the
            // cross-origin test relies on.
            for (int attempt = 0; ; attempt++)
            {
                var ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Origin", origin);
                try
                {
                    await ws.ConnectAsync(new Uri("ws://127.0.0.1:1818"), CancellationToken.None);
                    return ws;
                }
                catch (WebSocketException) when (attempt < 50)
                {
                    // A ClientWebSocket cannot connect twice, so each attempt gets a fresh one.
                    ws.Dispose();
                    await Task.Delay(100);
                }
            }
        }

        // Sends the messages as the web page does; returns the starter's whole answer (null when none comes within 5 s).
        async Task<string> Login(string[] messages)
        {
            using (ClientWebSocket ws = await Connect())
            {
                foreach (string message in messages)
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
                // The small buffer makes longer answers arrive in several chunks. The loop appends
                // them until EndOfMessage.
                var buffer = new byte[16];
                var answer = new StringBuilder();
                try
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        // Each receive gets its own 5 s timeout. A cancellation or dropped
                        // connection lands in the catch and yields null.
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(5000).Token);
                        answer.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);
                    return answer.ToString();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        // A starter that does not exit within 5 s of the answer is ended.
        (string Answer, string Output, int ExitCode) Launch(params string[] messages)
        {
            StartStarter();
            string answer = Login(messages).Result;
            // A starter that is killed here has a non-zero exit code, which fails the tests that
            // expect 0.
            if (!starter.WaitForExit(5000))
                starter.Kill();
            starter.WaitForExit();
            // Reading output only after exit gets everything printed. Trim drops the trailing
            // newline.
            return (answer, starter.StandardOutput.ReadToEnd().Trim(), starter.ExitCode);
        }

        [Fact]
        public async Task ExitsByItselfWhenNobodyLogsIn()
        {
            StartStarter();
            // Connects and closes without sending a login, then expects a clean exit within 20 s.
            using (ClientWebSocket ws = await Connect())
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            Assert.True(starter.WaitForExit(20000));
            Assert.Equal(0, starter.ExitCode);
        }

        [Fact]
        public void LaunchesTheGameFromTheMainServerLogin()
        {
            Register(KoreanKey, "InstallPath");

            // The message holds tab-separated fields: server type, user, password, account. The
            // expected output lists the last three separated by spaces.
            var run = Launch("main\tuser1\tpass1\tacc1");

            Assert.Equal("OK", run.Answer);
            Assert.Equal("Run.exe: user1 pass1 acc1", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void EachServerTypeLaunchesFromItsOwnKeyAndValue()
        {
            // The test server reads TestPath and inak reads RNDPath under the same key. Any other
            // server name reads InstallPath under a key of its own name.
            Register(KoreanKey, "TestPath");
            Assert.Equal(("OK", "Run.exe: user2 pass2", 0), Launch("test\tuser2\tpass2"));
            Register(KoreanKey, "RNDPath");
            Assert.Equal(("OK", "Run.exe: user3 pass3 acc3", 0), Launch("inak\tuser3", "pass3\tacc3"));
            Register("Software\\Dralerel\\Gersang\\custom", "InstallPath");
            Assert.Equal(("OK", "Run.exe: user4 pass4", 0), Launch("custom\tuser4\tpass4"));
        }

        [Fact]
        public void ServerWithoutInstallFolderDoesNotLaunch()
        {
            // Nothing is registered, so no install folder exists for this server.
            var run = Launch("nowhere\tuser1\tpass1");

            Assert.NotEqual("OK", run.Answer);
            Assert.DoesNotContain("Run.exe", run.Output);
        }

        [Fact]
        public async Task PageFromAnotherOriginCannotConnect()
        {
            origin = "http://127.0.0.1:8001";
            StartStarter();
            // Succeeds only after all retries fail, so this test takes about 5 s.
            await Assert.ThrowsAsync<WebSocketException>(Connect);
        }
    }
}
