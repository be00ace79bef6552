/*
 * Each test writes a settings file with a share code and the port of a loopback TcpListener, then
 * shows LogForm. It then checks the frames reaching the listener, the pipe messages shown and the
 * text of the form's first control. Dispose stops the listener, closes a form still open, joins
 * the UI thread and deletes the settings file, so tests don't leak state. The alias reaches App's
 * own copies of names such as MercatorApi.ApiLangues.
 */
extern alias app;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using app::App;
using MercatorApi;
using MercatorCryptorEngine;
using Xunit;
using ApiLangues = app::MercatorApi.ApiLangues;
using MessageListener = app::App.MessageListener;
using Strings = app::App.Strings;

namespace Tests
{
    /// <summary>
    /// Runs LogForm on a thread of its own, as Application.Run does, under Xvfb.
    /// </summary>
    public class AppTests : IDisposable
    {
        static readonly string SettingsPath = Path.Combine(Api.JustPath(typeof(LogForm).Assembly.Location), Strings.Get(2495));
        const string ShareCode = "app share code";
        /// <summary>
        /// Port 0 lets the system pick a free port, which ServerPort reads back after Start.
        /// </summary>
        readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        readonly ClientSettings settings = new ClientSettings { InstanceName = "Test" };
        LogForm form;
        Thread ui;

        public AppTests()
        {
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            // Close runs on the form's thread through Invoke, and is skipped when LogForm has
            // already reported closing.
            if (form != null && !settings.LogFormClosed)
            {
                form.Invoke((MethodInvoker)form.Close);
            }
            ui?.Join(10000);
            File.Delete(SettingsPath);
        }

        int ServerPort
        {
            get { return ((IPEndPoint)server.LocalEndpoint).Port; }
        }

        void WriteSettings(int port)
        {
            File.WriteAllText(SettingsPath, "[" + Strings.Get(2536) + "]\r\n" + Strings.Get(2569) + "=" + ShareCode + "\r\n" + Strings.Get(2594) + "=" + port + "\r\n");
        }

        /// <summary>
        /// Shows the form and waits until its Shown handler has run.
        /// </summary>
        void Show()
        {
            ManualResetEventSlim shown = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                form = new LogForm(settings);
                // The handler is attached before Run, so the first Shown event can't be missed.
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(20000));
        }

        string Log
        {
            get { return (string)form.Invoke((Func<string>)(() => form.Controls[0].Text)); }
        }

        string Handle
        {
            get { return ((IntPtr)form.Invoke((Func<IntPtr>)(() => form.Handle))).ToString(); }
        }

        /// <summary>
        /// Reads one frame that the form sent and checks it carries the method and the window handle.
        /// </summary>
        void AssertMessage(NetworkStream stream, string method, string handle)
        {
            byte[] header = new byte[6];
            Assert.Equal(6, stream.Read(header, 0, 6));
            Assert.Equal(1, header[0]);
            Assert.Equal(0, header[5]);
            // The header holds the protocol in byte 0 (1 here), the payload length in bytes 1 to 4
            // as BitConverter writes an Int32, and 0 in byte 5.
            byte[] payload = new byte[BitConverter.ToInt32(header, 1)];
            // A NetworkStream read may return fewer bytes than asked for, so reading loops until
            // the whole payload is in.
            for (int done = 0; done < payload.Length;)
            {
                done += stream.Read(payload, done, payload.Length - done);
            }
            // The key is the first 24 characters of Api.Xsha1 over a prefix and the share code;
            // with useHashing false, CryptorEngine takes their UTF-8 bytes directly.
            CryptorEngine.SecurityKey = Api.Left(Api.Xsha1(Strings.Get(2826) + ShareCode), 24);
            // The decrypted text must be exactly the method name and the window handle between
            // fixed texts.
            Assert.Equal(Strings.Get(2723) + method + Strings.Get(2748) + handle + Strings.Get(2799),
                CryptorEngine.Decrypt(Encoding.UTF8.GetString(payload), false));
        }

        /// <summary>
        /// The line that LogForm shows for the text id about its server connection.
        /// </summary>
        static string ConnectionLine(int id, int port)
        {
            // Fills the translated line's two placeholders with the loopback endpoint and with the
            // section name followed by the instance name.
            return string.Format(Localizer.Translate(Strings.Get(id)), "127.0.0.1:" + port, Strings.Get(2536) + "Test");
        }

        [Fact]
        public void StartOpensTheWindowWithItsTitle()
        {
            Thread main = new Thread(() => Program.Main(new[] { "Test" }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Waits up to 200 × 50 ms, about 10 seconds, for Program.Main to open its window.
            for (int wait = 0; wait < 200 && Application.OpenForms.Count == 0; wait++)
            {
                Thread.Sleep(50);
            }
            Form window = Application.OpenForms.Cast<Form>().Single();
            Assert.Equal(Localizer.Translate(Strings.Get(519)) + Strings.Get(2952) + "Test", (string)window.Invoke((Func<string>)(() => window.Text)));
            window.Invoke((MethodInvoker)window.Close);
            Assert.True(main.Join(10000));
        }

        [Fact]
        public void SignOnSendsTheHandleAndShowsTheConnection()
        {
            int port = ServerPort;
            WriteSettings(port);
            Show();
            using (TcpClient client = server.AcceptTcpClient())
            {
                AssertMessage(client.GetStream(), Strings.Get(2643), Handle);
                Assert.StartsWith(ConnectionLine(735, port), Log);
            }
        }

        [Fact]
        public void SignOnWithoutServerShowsTheFailure()
        {
            // Nothing listens on a port that was free a moment ago, so the connection attempt
            // fails.
            int port = McdHostTests.FreePort();
            WriteSettings(port);
            Show();
            string failure = ConnectionLine(587, port);
            Assert.StartsWith(failure, Log);
            // Some detail must follow the failure line.
            Assert.NotEqual(failure, Log);
        }

        [Fact]
        public void MessagesOnThePipeAreShownTheLast100Kept()
        {
            WriteSettings(ServerPort);
            Show();
            for (int i = 0; i < 103; i++)
            {
                new McdHost.PipeNotifier().SendMessageToPipe("message " + i, Strings.Get(2666) + Handle, 5000);
            }
            // Waits up to about 10 seconds for the last message before comparing lines.
            for (int wait = 0; wait < 200 && !Log.Contains("message 102"); wait++)
            {
                Thread.Sleep(50);
            }
            string[] lines = Log.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Enumerable.Range(3, 100) yields messages 3 to 102: of the 103 sent, the first three
            // are dropped and the order is kept.
            Assert.Equal(Enumerable.Range(3, 100).Select(i => "message " + i), lines);
        }

        [Fact]
        public void CloseSignsOffAndDisconnects()
        {
            WriteSettings(ServerPort);
            Show();
            using (TcpClient client = server.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                string handle = Handle;
                AssertMessage(stream, Strings.Get(2643), handle);
                form.Invoke((MethodInvoker)form.Close);
                // Closing sends a second frame with another method and the same handle before the
                // stream ends.
                AssertMessage(stream, Strings.Get(2696), handle);
                // A read of 0 means the form closed its side of the connection.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                Assert.True(settings.LogFormClosed);
            }
        }

        [Fact]
        public void LocalizerAnswersPerLanguage()
        {
            // Localizer.language is global, so finally restores it whatever the assertions do.
            ApiLangues system = Localizer.language;
            try
            {
                string[] expected = { Strings.Get(92), Strings.Get(991), Strings.Get(1505), Strings.Get(65) };
                string[] paused = { Strings.Get(2005), Strings.Get(2134), Strings.Get(2267), Strings.Get(2400) };
                ApiLangues[] languages = { ApiLangues.english, ApiLangues.dutch, ApiLangues.french, ApiLangues.other };
                for (int i = 0; i < languages.Length; i++)
                {
                    Localizer.language = languages[i];
                    Assert.Equal(expected[i], Localizer.Translate(Strings.Get(65)));
                    Assert.Equal(paused[i], Localizer.TranslateStatus(ServiceControllerStatus.Paused));
                    // A status without a translation comes back as "pausepending" in every
                    // language.
                    Assert.Equal("pausepending", Localizer.TranslateStatus(ServiceControllerStatus.PausePending));
                }
                // Text that Translate does not know is returned unchanged.
                Assert.Equal("untranslated", Localizer.Translate("untranslated"));
            }
            finally
            {
                Localizer.language = system;
            }
        }
    }
}
