/*
 * Tests run one at a time because they share the ini beside McdHost.exe, the hourly log file and
 * static settings. Each test writes an ini, runs Initialize and then speaks through Client. A
 * frame is a 6-byte header (protocol in byte 0, payload length in bytes 1 to 4) followed by an
 * encrypted base64 envelope for protocol 1 or DataSet XML through CompressBytesToBytes for
 * protocol 2. Each data folder is a new temp directory whose FileCabinet.xml names a loopback port
 * that was free, so SQL jobs fail in a known way.
 */
extern alias app;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using McdHost;
using McdServerService;
using MercatorApi;
using MercatorCryptorEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts McdServerHost as the -help path of Startup.Main does, behind the strong-name check,
    /// from a McdHost.ini written next to McdHost.exe, and talks to it over TCP on 127.0.0.1.
    /// </summary>
    public class McdHostTests : IDisposable
    {
        /// <summary>
        /// The share code written as PubKey; envelopes encrypted with any other code are refused.
        /// </summary>
        internal const string PubKey = "test share code";
        /// <summary>
        /// The hash that DataSet requests carry in their Header table; a hash over the prefix alone
        /// is refused.
        /// </summary>
        static readonly string KeyHash = Api.Xsha1("Mercator" + PubKey);
        static readonly string ExeDir = Api.JustPath(typeof(McdServerHost).Assembly.Location);
        static readonly string IniPath = Path.Combine(ExeDir, "McdHost.ini");
        /// <summary>
        /// A GUID name keeps each test's folder apart; Dispose deletes the folder with its files.
        /// </summary>
        readonly string dataDir = Path.Combine(Path.GetTempPath(), "McdHostTests-" + Guid.NewGuid().ToString("N"));
        McdServerHost host;
        long logStart;
        internal int Port;

        public McdHostTests()
        {
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "FileCabinet.xml"),
                "<FileCabinet><ConnectionString>Data Source=127.0.0.1," + FreePort() +
                ";Initial Catalog=Mercator;User ID=sa;Password=none;Connect Timeout=5</ConnectionString></FileCabinet>");
        }

        public void Dispose()
        {
            host?.ShutdownLog();
            Directory.Delete(dataDir, true);
        }

        internal static int FreePort()
        {
            // Binding port 0 makes the system pick a port. The listener stops at once, so the port
            // is only likely to stay free.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Writes McdHost.ini (none when null), runs Initialize and returns what it wrote to the log file.
        /// </summary>
        string Initialize(string ini)
        {
            // The log's current length marks where this run's lines start, so lines earlier tests
            // wrote in the same hourly file are skipped; it is 0 when no file exists.
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            File.Delete(IniPath);
            if (ini != null)
            {
                File.WriteAllText(IniPath, ini);
            }
            host = new McdServerHost();
            host.stopOnError = false;
            host.Initialize();
            host.ShutdownLog();
            return ReadLog(logStart);
        }

        static string LogFile
        {
            // The yy-MM-dd-HH name changes each hour, so logStart only points into the right file
            // within one hour.
            get { return Path.Combine(ExeDir, "Log", DateTime.Now.ToString("yy-MM-dd-HH") + ".log"); }
        }

        static string ReadLog(long start)
        {
            // FileShare.ReadWrite lets the log be opened while the host may still hold it for
            // writing.
            using (FileStream log = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(start, SeekOrigin.Begin);
                return new StreamReader(log).ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until the server has logged the text since it started.
        /// </summary>
        void WaitForLog(string text)
        {
            // Waits up to 100 × 50 ms, about 5 seconds, because accepting and receiving complete
            // on callbacks.
            for (int wait = 0; wait < 100 && !ReadLog(logStart).Contains(text); wait++)
            {
                System.Threading.Thread.Sleep(50);
            }
            Assert.Contains(text, ReadLog(logStart));
        }

        internal McdHostTests Start()
        {
            Port = FreePort();
            // The [App] section gives the port, the data folder and the share code.
            Assert.Contains("Initialization done.", Initialize("[App]\r\nMercatorPort=" + Port + "\r\nConnectString=" + dataDir + "\r\nPubKey=" + PubKey + "\r\n"));
            return this;
        }

        [Fact]
        public void InitializeLogsToTheHourlyFileAndListens()
        {
            Port = FreePort();
            // Checks that "IPv4 IPv6" is logged as IPv4IPv6DualStackNetwork and that
            // TimeOutSqlCommands=7 reaches Api.TimeOutSqlCommands.
            string log = Initialize("[App]\r\nMercatorPort=" + Port + "\r\nIPAddressFamily=IPv4 IPv6\r\nConnectString=" + dataDir + "\r\nTimeOutSqlCommands=7\r\n");
            Assert.Contains("Mercator Port=" + Port, log);
            Assert.Contains("IPAddressFamily=IPv4IPv6DualStackNetwork", log);
            Assert.Contains("ConnectString=" + Api.AddBS(dataDir), log);
            Assert.Contains("Initialization done.", log);
            Assert.Equal(7, Api.TimeOutSqlCommands);
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, Port);
                // Connecting alone is enough for the host to log the accepted client.
                WaitForLog("Accepted ");
            }
        }

        [Fact]
        public void InitializeRefusesAndLogsWhy()
        {
            // Three refusals are checked only through the log: no ini, no MercatorPort, and a
            // folder with neither cabinet file.
            Assert.Contains("cannot locate ini file at " + IniPath, Initialize(null));
            Assert.Contains("MercatorPort not found in " + IniPath, Initialize("[App]\r\nConnectString=" + dataDir + "\r\n"));
            string empty = Path.Combine(dataDir, "empty");
            Directory.CreateDirectory(empty);
            string log = Initialize("[App]\r\nMercatorPort=" + FreePort() + "\r\nConnectString=" + empty + "\r\n");
            Assert.Contains("cannot locate " + Api.AddBS(empty) + "FileCabinet.xml or ChromeBridge.xml", log);
            Assert.DoesNotContain("Initialization done.", log);
        }

        [Fact]
        public void EnvelopeRequestsAreAnswered()
        {
            using (Client client = new Client(Start().Port))
            {
                Assert.Equal("KO=ONLINE", client.Call("CRY0"));
                Assert.Equal("TROLOLOHELLYEAH", client.Call("CRY1", "tester"));
                Assert.Equal("Cxx", client.Call("CRY9"));
                DateTime before = DateTime.Now;
                // CRY3 with "1" must take at least a second before its empty reply.
                Assert.Equal("", client.Call("CRY3", "tester", "1"));
                Assert.True(DateTime.Now - before >= TimeSpan.FromSeconds(1));
                Assert.Equal("TROLOLOHELLYEAH", client.Call("CRY2", "tester"));
                Assert.True(client.IsClosed());
            }
        }

        [Fact]
        public void WrongKeyOrBadProtocolClosesTheSession()
        {
            Start();
            using (Client client = new Client(Port))
            {
                // An envelope encrypted with another share code gets an error reply, then the
                // session closes.
                Assert.Equal("ERROR:corrupt session", client.Call("CRY0", new string[0], "other share code"));
                Assert.True(client.IsClosed());
            }
            using (Client client = new Client(Port))
            {
                // Protocol byte 3 gets no reply: the socket closes and "Bad protocol 2" is logged.
                client.Send(3, new byte[4]);
                Assert.True(client.IsClosed());
                WaitForLog("Bad protocol 2, socket was closed by server");
            }
        }

        [Fact]
        public void FrameSplitOverSeveralReadsIsPutTogether()
        {
            using (Client client = new Client(Start().Port))
            {
                byte[] frame = Client.Frame(1, Client.Envelope(PubKey, "CRY0"));
                // Sends the first 10 bytes (the 6-byte header and 4 payload bytes), then pauses so
                // they arrive as a read of their own; the host must keep the partial frame until
                // the rest comes.
                client.Stream.Write(frame, 0, 10);
                client.Stream.Flush();
                System.Threading.Thread.Sleep(300);
                client.Stream.Write(frame, 10, frame.Length - 10);
                Assert.Equal("KO=ONLINE", Encoding.UTF8.GetString(client.Receive()));
            }
        }

        [Fact]
        public void DirectoryContentQueryAnswersTheFolderAsDataSet()
        {
            File.WriteAllText(Path.Combine(dataDir, "a.txt"), "a");
            using (Client client = new Client(Start().Port))
            {
                // DIRECTORY-CONTENT-SHA1: followed by a folder asks for its file list, which comes
                // back as a DataSet.
                client.Send(1, Client.Envelope(PubKey, "CRY10", "tester", "list", "DIRECTORY-CONTENT-SHA1:" + dataDir));
                DataSet files = client.ReceiveDataSet();
                Assert.Equal(1, files.Tables[0].Columns.Count);
                // The two rows are a.txt and the constructor's FileCabinet.xml.
                Assert.Equal(2, files.Tables[0].Rows.Count);
                Assert.Single(files.Tables[0].Select("filename='" + Path.Combine(dataDir, "a.txt") + "'"));
                Assert.Equal(1, files.Tables["utcoffset"].Rows.Count);
            }
        }

        [Fact]
        public void SqlServerJobsAnswerTheirConnectionError()
        {
            using (Client client = new Client(Start().Port))
            {
                client.Send(1, Client.Envelope(PubKey, "CRY10", "tester", "query", "SELECT 1"));
                // No SQL Server answers at the cabinet's port. The query job replies ERROR=, and
                // the exec job replies KO= with the same Api.LastError the test sees, since the
                // host runs in this process.
                Assert.StartsWith("ERROR=", Encoding.UTF8.GetString(client.Receive()));
                string reply = client.Call("CRY11", "tester", "exec", "DELETE FROM T");
                Assert.Equal("KO=" + Api.LastError, reply);
                Assert.NotEqual("KO=OK", reply);
            }
        }

        [Fact]
        public void RegisteredCallerGetsTheLogOnItsPipeUntilRemoved()
        {
            // A random id gives each run its own pipe name.
            int caller = new Random().Next(1, int.MaxValue);
            System.Threading.ManualResetEventSlim relayed = new System.Threading.ManualResetEventSlim();
            app::App.MessageListener listener = new app::App.MessageListener();
            listener.MessageReceived += line => { if (line.Contains("{relay CRY1")) relayed.Set(); };
            listener.Start("Telegraph to native client #" + caller);
            using (Client client = new Client(Start().Port))
            {
                // CRY4 registers the id, so log lines reach the listener's pipe until CRY5 removes
                // it from ServiceConfig.Callers.
                Assert.Equal("", client.Call("CRY4", caller.ToString()));
                Assert.Equal("TROLOLOHELLYEAH", client.Call("CRY1", "relay"));
                Assert.True(relayed.Wait(10000));
                Assert.Equal("", client.Call("CRY5", caller.ToString()));
                Assert.False(ServiceConfig.Callers.ContainsKey((IntPtr)caller));
            }
        }

        /// <summary>
        /// The request holds the files table plus a one-row Header table with the command text and
        /// the key hash.
        /// </summary>
        static DataSet Request(string header, string hash, DataTable files)
        {
            DataSet request = new DataSet("Request");
            request.Tables.Add(files);
            DataTable headerTable = request.Tables.Add("Header");
            headerTable.Columns.Add("header");
            headerTable.Columns.Add("hash");
            headerTable.Rows.Add(header, hash);
            return request;
        }

        [Fact]
        public void SendFilesToServerAnswersTheFilesThatDiffer()
        {
            string same = Path.Combine(dataDir, "same.txt");
            string changed = Path.Combine(dataDir, "changed.txt");
            File.WriteAllText(same, "same");
            File.WriteAllText(changed, "new");
            // The client list is altered: changed.txt gets a wrong checksum, same.txt is renamed
            // to upper case and FileCabinet.xml is dropped. Only changed.txt and FileCabinet.xml
            // should come back, so name matching ignores case.
            DataTable clientFiles = Api.DirectoryContentSha1(dataDir);
            clientFiles.Select("filename='" + changed + "'")[0]["sha1checksum"] = "old";
            clientFiles.Select("filename='" + same + "'")[0]["filename"] = same.ToUpper();
            clientFiles.Rows.Remove(clientFiles.Select("filename like '%FileCabinet.xml'")[0]);
            using (Client client = new Client(Start().Port))
            {
                client.SendDataSet(Request("<SEND-FILES-TO-SERVER" + dataDir, KeyHash, clientFiles));
                DataTable sent = client.ReceiveDataSet().Tables[0];
                Assert.Equal(2, sent.Rows.Count);
                Assert.Equal("new", Encoding.UTF8.GetString((byte[])sent.Select("filename='" + changed + "'")[0]["fileblob"]));
                Assert.Single(sent.Select("filename like '%FileCabinet.xml'"));
            }
        }

        [Fact]
        public void GetServerTableSavesTheFilesSent()
        {
            DataTable files = new DataTable("Files");
            files.Columns.Add("filename", typeof(string));
            files.Columns.Add("fileblob", typeof(byte[]));
            // The sub folder does not exist yet, so the host must create it to save the file.
            string saved = Path.Combine(dataDir, "sub", "saved.txt");
            files.Rows.Add(saved, Encoding.UTF8.GetBytes("saved"));
            using (Client client = new Client(Start().Port))
            {
                // A DataTable that belongs to one DataSet can't join another, so a copy is sent
                // and the original is reused below.
                client.SendDataSet(Request("<GET-SERVER-TABLE", KeyHash, files.Copy()));
                Assert.Equal("OK", client.ReceiveDataSet().Tables["Status"].Rows[0][0]);
                Assert.Equal("saved", File.ReadAllText(saved));

                // This path needs a folder where saved.txt, a file, already stands, so pushing it
                // fails.
                files.Rows.Add(Path.Combine(saved, "under a file.txt"), new byte[1]);
                client.SendDataSet(Request("<GET-SERVER-TABLE", KeyHash, files));
                Assert.StartsWith("ERROR PUSHING FILE " + Path.Combine(saved, "under a file.txt"), (string)client.ReceiveDataSet().Tables["Status"].Rows[0][0]);
            }
        }

        [Fact]
        public void DataSetWithBadHashOrXmlIsRefusedAndClosed()
        {
            Start();
            using (Client client = new Client(Port))
            {
                // A hash over the prefix alone gets the error shown, the socket closes and "Bad
                // protocol 8" is logged.
                client.SendDataSet(Request("<GET-SERVER-TABLE", Api.Xsha1("Mercator"), new DataTable("Files")));
                Assert.Equal("Error Parsing DataSet: Bad encoding in 'Header'", Encoding.UTF8.GetString(client.Receive()));
                Assert.True(client.IsClosed());
                WaitForLog("Bad protocol 8, socket was closed by server");
            }
            using (Client client = new Client(Port))
            {
                // Truncated XML that fails to parse gets an error reply and "Bad protocol 7".
                client.Send(2, Api.CompressBytesToBytes(Encoding.UTF8.GetBytes("<Request><Header>")));
                Assert.StartsWith("Error Parsing DataSet: ", Encoding.UTF8.GetString(client.Receive()));
                Assert.True(client.IsClosed());
                WaitForLog("Bad protocol 7, socket was closed by server");
            }
        }

        [Fact]
        public void StrongNameCheckRefusesThisBuild()
        {
            // Verification must throw a plain Exception whose message names the McdHost assembly.
            Exception refused = Assert.Throws<Exception>(() => StrongNameVerifier.VerifyStrongNameSignature());
            Assert.StartsWith("Strong name validation for the assembly 'McdHost'  failed.", refused.Message);
        }
    }

    /// <summary>
    /// A client of McdHost's framed protocol.
    /// </summary>
    internal class Client : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        internal readonly NetworkStream Stream;

        internal Client(int port)
        {
            tcp.Connect(IPAddress.Loopback, port);
            // A 20-second receive timeout makes a missing reply fail the test instead of hanging
            // it.
            tcp.ReceiveTimeout = 20000;
            Stream = tcp.GetStream();
        }

        public void Dispose()
        {
            tcp.Close();
        }

        internal static byte[] Frame(byte protocol, byte[] payload)
        {
            byte[] frame = new byte[6 + payload.Length];
            frame[0] = protocol;
            // For example, protocol 3 with 4 payload bytes gives a 10-byte frame starting 3, 4, 0,
            // 0, 0, 0 on a little-endian machine; byte 5 keeps its default 0.
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 1);
            payload.CopyTo(frame, 6);
            return frame;
        }

        internal static byte[] Envelope(string shareCode, string method, params string[] parameters)
        {
            // For example, CRY1 with "tester" becomes ZZREMOTEMETHODZZ:CRY1;ZZPARAMZZ:{tester}.
            StringBuilder request = new StringBuilder("ZZREMOTEMETHODZZ:" + method + ";");
            foreach (string parameter in parameters)
            {
                request.Append("ZZPARAMZZ:{" + parameter + "}");
            }
            // Sets the shared static key before encrypting, unhashed, from the first 24 characters
            // of the hash.
            CryptorEngine.SecurityKey = Api.Left(Api.Xsha1("Mercator" + shareCode), 24);
            return Encoding.UTF8.GetBytes(CryptorEngine.Encrypt(request.ToString(), false));
        }

        internal void Send(byte protocol, byte[] payload)
        {
            byte[] frame = Frame(protocol, payload);
            Stream.Write(frame, 0, frame.Length);
        }

        internal void SendDataSet(DataSet dataSet)
        {
            using (MemoryStream xml = new MemoryStream())
            {
                dataSet.WriteXml(xml, XmlWriteMode.WriteSchema);
                // The inline schema keeps column types such as byte[] across the round trip.
                Send(2, Api.CompressBytesToBytes(xml.ToArray()));
            }
        }

        internal string Call(string method, params string[] parameters)
        {
            return Call(method, parameters, McdHostTests.PubKey);
        }

        internal string Call(string method, string[] parameters, string shareCode)
        {
            Send(1, Envelope(shareCode, method, parameters));
            return Encoding.UTF8.GetString(Receive());
        }

        /// <summary>
        /// The payload of the next reply frame, as sent.
        /// </summary>
        internal byte[] Receive()
        {
            byte[] header = Read(6);
            // Byte 5 of a reply must be 0; the length is read after that check.
            Assert.Equal(0, header[5]);
            return Read(BitConverter.ToInt32(header, 1));
        }

        internal DataSet ReceiveDataSet()
        {
            DataSet dataSet = new DataSet();
            byte[] xml = Api.DecompressBytesToBytes(Receive());
            // The last decompressed byte must not be 0.
            Assert.NotEqual(0, xml[xml.Length - 1]);
            dataSet.ReadXml(new MemoryStream(xml));
            return dataSet;
        }

        byte[] Read(int count)
        {
            byte[] data = new byte[count];
            for (int done = 0; done < count;)
            {
                int read = Stream.Read(data, done, count - done);
                // A read of 0 means the server closed the stream, so the test fails instead of
                // looping forever.
                Assert.True(read > 0, "the server closed the connection");
                done += read;
            }
            return data;
        }

        internal bool IsClosed()
        {
            try
            {
                // A read of 0 is an orderly close. A reset or the receive timeout raises
                // IOException, and that also counts as closed.
                return Stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
