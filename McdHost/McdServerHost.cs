/*
 * Runs a Windows service that reads its settings from an ini file beside the executable, opens a
 * TCP listener and answers client requests framed with a six-byte header. OnStart calls
 * Initialize, which sets up hourly log files and then starts the server. For each accepted client,
 * OnClientReadBytes collects chunks in a MessageFrame stored on client.Tag until the payload is
 * complete. A complete frame is either an encrypted text envelope naming a remote method and its
 * parameters, or compressed DataSet XML whose Header table selects a file exchange, page import or
 * table import against SQL Server. Replies go through SendReply, which frames the payload and
 * clears client.Tag for the next message, and every log line also goes to registered pipe callers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using McdServerService;
namespace McdHost {
    /// <summary>
    /// Hosts the TCP request server as a Windows service; the empty designer category keeps Visual
    /// Studio from opening the class in the component designer.
    /// </summary>
    [System.ComponentModel.DesignerCategory("")]
    internal class McdServerHost : ServiceBase {
        /// <summary>
        /// Folder for the hourly log files; it stays null until Initialize sets it, and
        /// WriteLogLine writes nothing while it is null or empty.
        /// </summary>
        private string logDirectory;
        /// <summary>
        /// Listener created at the end of Initialize; this field keeps a reference to it for as
        /// long as the host object lives.
        /// </summary>
        private MercatorClientServer.Server server;
        /// <summary>
        /// Writer for the current hour's log file; WriteLogLine replaces it when the hour stamp
        /// changes, and ShutdownLog closes it.
        /// </summary>
        private TextWriter logWriter = null;
        /// <summary>
        /// Hour stamp ("yy-MM-dd-HH") of the file that logWriter has open; null makes WriteLogLine
        /// open a file on its next call.
        /// </summary>
        private string logFileStamp = null;
        /// <summary>
        /// Guards file rotation and writing in WriteLogLine, so concurrent Log calls cannot swap or
        /// write the file at the same time.
        /// </summary>
        private readonly object logLock = new object();
        /// <summary>
        /// When set, any Initialize failure calls Stop; when cleared, failures leave the process
        /// running and Log also echoes each line to the console.
        /// </summary>
        internal bool stopOnError = true;
        /// <summary>
        /// Names the service after the executable's file stem plus ServiceConfig.ServiceNameSuffix,
        /// so copies of the executable under different names register as different services.
        /// </summary>
        public McdServerHost() {
            this.ServiceName = MercatorApi.Api.JustStem(System.Reflection.Assembly.GetExecutingAssembly().Location) + ServiceConfig.ServiceNameSuffix;
        }
        /// <summary>
        /// Reads the configuration and starts the listener. Each failure is logged, stops the
        /// service if stopOnError is set, and returns before the server is created. The steps run
        /// in a fixed order: the log folder comes first so that later failures can be logged, then
        /// the ini file, port, address family, data folder, key and SQL timeout, and the listener
        /// last.
        /// </summary>
        internal void Initialize() {
            MercatorApi.Api.IsWeb = true;
            string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The log folder is a "Log" subfolder next to the executable; AddBS makes sure a
            // separator comes before the appended name.
            logDirectory = MercatorApi.Api.AddBS(MercatorApi.Api.JustPath(assemblyPath)) + "Log\\";
            if (!System.IO.Directory.Exists(logDirectory)) {
                try {
                    System.IO.Directory.CreateDirectory(logDirectory);
                } catch (Exception ex) {
                    // Folder creation failed, so this message can only reach the console.
                    System.Console.WriteLine(String.Format("log directory {0} creation failed. {1}", logDirectory, ex.Message));
                    if (stopOnError) {
                        Log("unable to log, quitting...");
                        Stop();
                    }
                    return;
                }
            }
            {
                // The ini path replaces the executable's extension, found at the last dot, with
                // ".ini"; for example Svc.exe gives Svc.ini.
                int extensionIndex = assemblyPath.LastIndexOf(".");
                Log("Log start: " + DateTime.Now.ToString());
                string iniPath = assemblyPath.Substring(0, extensionIndex) + ".ini";
                if (!System.IO.File.Exists(iniPath)) {
                    Log("cannot locate ini file at " + iniPath);
                    if (stopOnError) {
                        Log("unable to log, quitting...");
                        Stop();
                    }
                    return;
                }
                MercatorIni.IniFile ini = new MercatorIni.IniFile(iniPath);
                // The port comes from MercatorPort in the [App] section. A missing or blank value
                // is fatal, but text that does not parse as a number falls back to 5060 instead of
                // failing.
                string portText = ini.IniReadValue("App", "MercatorPort").Trim();
                if (portText == "") {
                    Log("MercatorPort not found in " + iniPath);
                    if (stopOnError) {
                        Log("unable to log, quitting...");
                        Stop();
                    }
                    return;
                }
                int port;
                if (!Int32.TryParse(portText, out port)) {
                    port = 5060;
                }
                Log("Mercator Port=" + port.ToString());
                // The address family text is upper-cased, so matching ignores case. Text
                // containing both IPV4 and IPV6, such as "ipv4,ipv6", gives dual stack; IPV6 alone
                // gives IPv6; anything else, including blank, gives IPv4.
                string addressFamilyText = ini.IniReadValue("App", "IPAddressFamily").Trim().ToUpper();
                MercatorClientServer.IpAddressFamily addressFamily;
                if (addressFamilyText.Contains("IPV4") && addressFamilyText.Contains("IPV6")) {
                    addressFamily = MercatorClientServer.IpAddressFamily.IPv4IPv6DualStackNetwork;
                    Log(String.Format("IPAddressFamily={0}", MercatorClientServer.IpAddressFamily.IPv4IPv6DualStackNetwork));
                }
                else if (addressFamilyText.Contains("IPV6")) {
                    addressFamily = MercatorClientServer.IpAddressFamily.InterNetworkV6;
                    Log(String.Format("IPAddressFamily={0}", MercatorClientServer.IpAddressFamily.InterNetworkV6));
                }
                else {
                    addressFamily = MercatorClientServer.IpAddressFamily.InterNetwork;
                    Log(String.Format("IPAddressFamily={0}", MercatorClientServer.IpAddressFamily.InterNetwork));
                }
                // ConnectString is treated as a folder: AddBS adds a trailing separator so file
                // names can be appended to it. The same value is handed to the API as RepData and
                // passed to every SQL helper in this class.
                ServiceConfig.ConnectString = MercatorApi.Api.AddBS(ini.IniReadValue("App", "ConnectString").Trim());
                MercatorApi.Api.RepData = ServiceConfig.ConnectString;
                // Startup needs at least one of the two XML files in that folder; either one is
                // enough.
                if (!System.IO.File.Exists(ServiceConfig.ConnectString + "FileCabinet.xml") &&
                    !System.IO.File.Exists(ServiceConfig.ConnectString + "ChromeBridge.xml")) {
                    Log("cannot locate " + ServiceConfig.ConnectString + "FileCabinet.xml or ChromeBridge.xml, quiting...");
                    if (stopOnError) {
                        Log("unable to log, quitting...");
                        Stop();
                    }
                    return;
                }
                Log("ConnectString=" + ServiceConfig.ConnectString);
                // Each message's key is derived from PubKey: its hash seeds the envelope cipher
                // key, and it must match column 1 of every DataSet Header.
                ServiceConfig.PublicKey = ini.IniReadValue("App", "PubKey").Trim();
                // A blank or non-numeric TimeOutSqlCommands leaves the API's existing timeout
                // unchanged.
                string timeoutText = ini.IniReadValue("App", "TimeOutSqlCommands").Trim();
                if (timeoutText != "") {
                    int timeout;
                    if (Int32.TryParse(timeoutText, out timeout)) {
                        MercatorApi.Api.TimeOutSqlCommands = timeout;
                        Log(String.Format("TimeOutSqlCommands={0}, seconds", timeout));
                    }
                }
                // The server is created with OnClientAccepted as its accept callback. If the
                // constructor throws, the error is logged as fatal and, when stopOnError is set,
                // the service stops.
                try {
                    server = new MercatorClientServer.Server(port, OnClientAccepted, addressFamily);
                    Log("Initialization done.");
                }
                catch (System.Exception ex) {
                    Log("FATAL: Server could not start: " + ex.Message);
                    if (stopOnError) {
                        Log("unable to log, quitting...");
                        Stop();
                    }
                }
            }
        }
        /// <summary>
        /// Writes a final line and closes the current log file. Clearing logFileStamp makes any
        /// later WriteLogLine open a new writer instead of using the closed one.
        /// </summary>
        internal void ShutdownLog() {
            Log("Server Shutdown initiated...");
            if (logWriter != null) {
                logWriter.Close();
                logWriter.Dispose();
            }
            logFileStamp = null;
        }
        /// <summary>
        /// Logs the remote IP of each new connection and attaches OnClientReadBytes to its reads;
        /// it returns true for every client.
        /// </summary>
        private bool OnClientAccepted(MercatorClientServer.Server listener, MercatorClientServer.ClientInfo client) {
            string address = ((System.Net.IPEndPoint)client.Socket.RemoteEndPoint).Address.ToString();
            Log("Accepted " + address);
            client.OnReadBytes += new MercatorClientServer.ConnectionReadBytes(OnClientReadBytes);
            return true;
        }
        /// <summary>
        /// Rebuilds one request per client across reads and dispatches it once it is complete.
        /// client.Tag holds the partial MessageFrame between calls: null means the next bytes start
        /// a new frame, and SendReply sets it back to null after answering. Nothing is sent until
        /// WritePosition reaches PayloadLength, so a request split over several reads is answered
        /// once, after its last chunk.
        /// </summary>
        private void OnClientReadBytes(MercatorClientServer.ClientInfo client, byte[] buffer, int count) {
            string address = ((System.Net.IPEndPoint)client.Socket.RemoteEndPoint).Address.ToString();
            // Cuts the buffer down to the bytes actually read, so MessageFrame and Append see no
            // leftover tail; for example, an 8192-byte buffer with count 20 becomes 20 bytes.
            if (count < buffer.Length) {
                Array.Resize(ref buffer, count);
            }
            MessageFrame frame;
            if (client.Tag == null) {
                // A first read shorter than six bytes (the header length SendReply writes), or one
                // whose first byte is neither 1 nor 2, closes the connection without any reply.
                if (count < 6) {
                    client.Close();
                    Log(address + " Bad protocol 1, socket was closed by server");
                    return;
                }
                if (buffer[0] != 1 && buffer[0] != 2) {
                    client.Close();
                    Log(address + " Bad protocol 2, socket was closed by server");
                    return;
                }
                frame = new MessageFrame(buffer);
                client.Tag = frame;
            }
            else {
                // Later bytes are added to the stored frame. If Append throws, an error text is
                // sent, and because SendReply clears client.Tag, the next read starts a new frame.
                frame = (MessageFrame)client.Tag;
                try {
                    frame.Append(buffer);
                }
                catch (Exception ex) {
                    byte[] reply = MercatorApi.Api.StringToBytes("ERROR:Bad protocol 3, " + ex.Message, Encoding.UTF8);
                    SendReply(client, McdProtocolEnum.Base64Envelope, reply);
                    return;
                }
            }
            if (frame.WritePosition == frame.PayloadLength) {
                // Set for envelopes that fail to decrypt and for CRY2; the connection is closed
                // only after the reply has gone out.
                bool closeAfterReply = false;
                // Replies default to the envelope protocol, which SendReply sends uncompressed;
                // only a successful CRY10 switches to DataSet.
                McdProtocolEnum replyProtocol = McdProtocolEnum.Base64Envelope;
                if (frame.Protocol == McdProtocolEnum.Base64Envelope) {
                    string envelope = MercatorApi.Api.BytesToString(frame.Payload, Encoding.UTF8);
                    // The cipher key is rebuilt for each message as the first 24 characters of the
                    // Xsha1 hash of "Mercator" plus the public key. It is set on the static
                    // CryptorEngine, which all its users share, before decrypting.
                    MercatorCryptorEngine.CryptorEngine.SecurityKey = MercatorApi.Api.Left(MercatorApi.Api.Xsha1("Mercator" + ServiceConfig.PublicKey), 24);
                    string request = null;
                    byte[] reply = null;
                    // A thrown decryption and a null result both answer "ERROR:corrupt session"
                    // and close the connection. In the thrown case request stays null, so the
                    // check below also runs and both log lines are written.
                    try {
                        request = MercatorCryptorEngine.CryptorEngine.Decrypt(envelope, false);
                    }
                    catch {
                        reply = MercatorApi.Api.StringToBytes("ERROR:corrupt session", Encoding.UTF8);
                        closeAfterReply = true;
                        Log(address + " Bad protocol 4, socket was closed by server");
                    }
                    if (request == null) {
                        reply = MercatorApi.Api.StringToBytes("ERROR:corrupt session", Encoding.UTF8);
                        closeAfterReply = true;
                        Log(address + " Bad protocol 5, socket was closed by server");
                    }
                    else {
                        // The method name sits after "ZZREMOTEMETHODZZ:" up to ";", and each
                        // parameter sits in a ZZPARAMZZ:{...} block. Parameters are read by
                        // occurrence index starting at 1, and the loop stops at the first
                        // occurrence whose extracted text is empty. For example,
                        // "ZZREMOTEMETHODZZ:CRY1;ZZPARAMZZ:{POS1}" gives method CRY1 with the
                        // single parameter POS1.
                        string remoteMethod = MercatorApi.Api.StrExtract(request, "ZZREMOTEMETHODZZ:", ";");
                        int paramIndex = 1;
                        List<string> parameters = new List<string>();
                        string parameter = MercatorApi.Api.StrExtract(request, "ZZPARAMZZ:{", "}", paramIndex);
                        while (parameter != "") {
                            parameters.Add(parameter);
                            paramIndex += 1;
                            parameter = MercatorApi.Api.StrExtract(request, "ZZPARAMZZ:{", "}", paramIndex);
                        }
                        object result = null;
                        // Dispatch needs both the method name and the exact parameter count; for
                        // example, CRY1 sent with two parameters falls through to the
                        // unknown-method reply "Cxx".
                        if (remoteMethod == "CRY0" && parameters.Count == 0) {
                            result = GetStatus();
                        }
                        else if (remoteMethod == "CRY1" && parameters.Count == 1) {
                            result = LogCheckIn(parameters[0]);
                        }
                        else if (remoteMethod == "CRY2" && parameters.Count == 1) {
                            result = LogCheckOut(parameters[0]);
                            // CRY2 is the only method that closes the connection after answering.
                            closeAfterReply = true;
                        }
                        else if (remoteMethod == "CRY3" && parameters.Count == 2) {
                            // CRY3, CRY4 and CRY5 leave result null, so they reply with an empty
                            // payload once their work finishes; CRY3 holds back its reply for the
                            // requested number of seconds.
                            SleepSeconds(parameters[0], Int32.Parse(parameters[1]));
                        }
                        else if (remoteMethod == "CRY4" && parameters.Count == 1) {
                            AddCaller((System.IntPtr)Int32.Parse(parameters[0]));
                        }
                        else if (remoteMethod == "CRY5" && parameters.Count == 1) {
                            RemoveCaller((System.IntPtr)Int32.Parse(parameters[0]));
                        }
                        else if (remoteMethod == "CRY10" && parameters.Count == 3) {
                            // The first six bytes of the QueryDataSet result choose the protocol.
                            // "ERROR=..." stays in the envelope protocol; anything else, including
                            // the "DATASET" text returned for a result with no tables, is sent as
                            // a compressed DataSet.
                            byte[] queryResult = QueryDataSet(parameters[0], parameters[1], parameters[2]);
                            if (Encoding.UTF8.GetString(queryResult, 0, Math.Min(queryResult.Length, 6)) != "ERROR=")
                                replyProtocol = McdProtocolEnum.DataSet;
                            result = queryResult;
                        }
                        else if (remoteMethod == "CRY11" && parameters.Count == 3) {
                            result = ExecuteCommand(parameters[0], parameters[1], parameters[2]);
                        }
                        else {
                            reply = MercatorApi.Api.StringToBytes("Cxx", Encoding.UTF8);
                        }
                        // The result type decides the reply text: null gives an empty payload, a
                        // bool gives "TROLOLO" plus "HELLYEAH" or "NAWWH", a string gets the
                        // prefix "KO=" (GetStatus becomes "KO=ONLINE"), and a byte array is sent
                        // unchanged.
                        if (reply == null) {
                            if (result == null) {
                                reply = MercatorApi.Api.StringToBytes("", Encoding.UTF8);
                            }
                            else if (result is bool) {
                                reply = MercatorApi.Api.StringToBytes("TROLOLO" + (Convert.ToBoolean(result) ? "HELLYEAH" : "NAWWH"), Encoding.UTF8);
                            }
                            else if (result is string) {
                                reply = MercatorApi.Api.StringToBytes("KO=" + result.ToString(), Encoding.UTF8);
                            }
                            else if (result is byte[]) {
                                reply = (byte[])result;
                            }
                            else {
                                reply = MercatorApi.Api.StringToBytes("Mercator C# BreadBag", Encoding.UTF8);
                            }
                        }
                    }
                    SendReply(client, replyProtocol, reply);
                }
                else if (frame.Protocol == McdProtocolEnum.DataSet) {
                    // DataSet requests arrive compressed. The payload is decompressed and read as
                    // XML; if parsing fails, the error is answered in envelope form and the
                    // connection is closed.
                    DataSet requestSet = new DataSet();
                    // The using statement covers the try statement, so the stream is disposed once
                    // ReadXml has finished or thrown.
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(MercatorApi.Api.DecompressBytesToBytes(frame.Payload)))
                    try {
                        requestSet.ReadXml(stream);
                    }
                    catch (Exception ex) {
                        SendReply(client, McdProtocolEnum.Base64Envelope, MercatorApi.Api.StringToBytes("Error Parsing DataSet: " + ex.Message, Encoding.UTF8));
                        client.Close();
                        Log(address + " Bad protocol 7, socket was closed by server: " + ex.Message);
                        return;
                    }
                    // The first row of the Header table holds the command text in column 0 and the
                    // key hash in column 1; ImportTables also reads a UTC offset from column 2.
                    string header = requestSet.Tables["Header"].Rows[0][0].ToString();
                    string pageInfo = "";
                    // The page note is added only when the Header has both serialnumber and count
                    // columns and count is greater than 1. For example, serialnumber 2 with count
                    // 5 appends "  cached page: 2 of 5", while count 1 appends nothing.
                    if (requestSet.Tables["Header"].Columns.Contains("serialnumber")) {
                        if (requestSet.Tables["Header"].Columns.Contains("count")) {
                            if (System.Convert.ToInt32(requestSet.Tables["Header"].Rows[0]["count"]) > 1) {
                                pageInfo = String.Format("  cached page: {0} of {1}", requestSet.Tables["Header"].Rows[0]["serialnumber"], requestSet.Tables["Header"].Rows[0]["count"]);
                            }
                        }
                    }
                    // Column 1 must equal the full Xsha1 hash of "Mercator" plus the public key;
                    // the envelope key uses only its first 24 characters. On a mismatch the
                    // request is answered, closed and logged before any handler runs.
                    if (requestSet.Tables["Header"].Rows[0][1].ToString() != MercatorApi.Api.Xsha1("Mercator" + ServiceConfig.PublicKey)) {
                        SendReply(client, McdProtocolEnum.Base64Envelope, MercatorApi.Api.StringToBytes("Error Parsing DataSet: Bad encoding in 'Header'", Encoding.UTF8));
                        client.Close();
                        Log(address + " Bad protocol 8, socket was closed by server");
                        return;
                    }
                    // The log line prefers the text inside <LogCommand>, with the CDATA opener
                    // removed, and falls back to the whole header; the header text also serves as
                    // the log name.
                    string logCommand = MercatorApi.Api.StrExtract(
                        header, "<LogCommand>",
                        "</LogCommand>").Replace("<![CDATA[", "");
                    Log(requestSet.Tables["Header"].Rows[0][0].ToString(),
                        (logCommand != "" ? logCommand : header) + pageInfo);
                    // The header's leading tag picks the handler, and any other header is treated
                    // as SQL for ImportTables. Each handler sends its own reply, so
                    // closeAfterReply stays false on this path.
                    if (header.StartsWith("<SEND-UNSENT-FILES")) {
                        ExchangePages(client, header, requestSet);
                    }
                    else if (header.StartsWith("<SEND-FILES-TO-SERVER")) {
                        SendChangedFiles(client, header, requestSet);
                    }
                    else if (header.StartsWith("<SEND-FILES-TO-CLIENT")) {
                        ImportPages(client, header, requestSet);
                    }
                    else if (header.StartsWith("<GET-SERVER-TABLE")) {
                        SaveReceivedFiles(client, header, requestSet);
                    }
                    else {
                        ImportTables(client, header, requestSet);
                    }
                }
                if (closeAfterReply) {
                    client.Close();
                }
            }
        }
        /// <summary>
        /// Writes the DataSet as XML together with its schema, so column types such as TimeSpan can
        /// be restored by the reader, and sends it with the DataSet protocol, which SendReply
        /// compresses.
        /// </summary>
        private void SendDataSet(MercatorClientServer.ClientInfo client, DataSet dataSet) {
            using (var stream = new System.IO.MemoryStream()) {
                dataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
                SendReply(client, McdProtocolEnum.DataSet, stream.ToArray());
            }
        }
        /// <summary>
        /// Packs a payload into one packet: byte 0 is the protocol, bytes 1-4 hold the payload
        /// length in BitConverter byte order, byte 5 is the request frame's MessageKind, and the
        /// payload follows. For example, a 10-byte payload gives a 16-byte packet whose length
        /// field is 10. Non-envelope payloads are compressed first, so the length counts compressed
        /// bytes.
        /// </summary>
        private void SendReply(MercatorClientServer.ClientInfo client, McdProtocolEnum protocol, byte[] payload) {
            if (protocol != McdProtocolEnum.Base64Envelope)
                payload = MercatorApi.Api.CompressBytesToBytes(payload);
            byte[] packet = new byte[payload.Length + 6];
            packet[0] = (byte)protocol;
            // client.Tag must still hold the request frame at this point; its MessageKind is read
            // before Tag is cleared, so each reply carries the same kind as its request.
            packet[5] = ((MessageFrame)client.Tag).MessageKind;
            Array.Copy(BitConverter.GetBytes(payload.Length),0,packet,1, 4);
            Array.Copy(payload, 0, packet, 6, payload.Length);
            client.Send(packet);
            // Clearing Tag ends the current request, so the next read is parsed as the header of a
            // new frame.
            client.Tag = null;
        }
        /// <summary>
        /// Service start runs the full Initialize sequence; the start arguments are not used.
        /// </summary>
        protected override void OnStart(String[] args) {
            Initialize();
        }
        /// <summary>
        /// Service stop closes the log through ShutdownLog.
        /// </summary>
        protected override void OnStop() {
            ShutdownLog();
        }
        /// <summary>
        /// Logs without a client name, which shows as "{}" in the name slot of the line.
        /// </summary>
        public void Log(string message) { 
            Log(null,
            message);
        }
        /// <summary>
        /// Builds one line from the short date, the time, the managed thread id, "{" followed by
        /// the name with its spaces removed (or "{}" when the name is null), and then the message;
        /// for example, name "POS 3" becomes "{POS3". The line goes to the console when stopOnError
        /// is cleared, to the hourly file, and to each registered caller's pipe. Any exception is
        /// caught and printed to the console, so Log never throws to its caller.
        /// </summary>
        public void Log(string name, string message)
        {
            try {
                DateTime now = DateTime.Now;
                message = now.ToShortDateString() + " " + now.ToString("h:mm:ss ") + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " " + (name != null ? "{" + name.Replace(" ", "") : "{}") + " " + message;
                if (!stopOnError) {
                    System.Console.WriteLine(message);
                }
                WriteLogLine(message);
                // Each handle registered by AddCaller receives the line on a pipe named "Telegraph
                // to native client #" plus the handle value, with 1000 as the timeout argument. A
                // caller whose send throws is removed and receives no further lines.
                foreach (IntPtr caller in ServiceConfig.Callers.Keys) {
                    try {
                        PipeNotifier notifier = new PipeNotifier();
                        notifier.SendMessageToPipe(message,
                            "Telegraph to native client #" + caller.ToString(), 1000);
                    }
                    catch {
                        object removedValue;
                        ServiceConfig.Callers.TryRemove(caller, out removedValue);
                    }
                }
            }
            catch (Exception ex) {
                System.Console.WriteLine("**************************");
                System.Console.WriteLine("*****Log FATAL: " + ex.Message);
                System.Console.WriteLine("**************************");
            }
        }
        /// <summary>
        /// Appends one line to a file named after the hour and switches files when the hour
        /// changes: on the same day, lines at 14:59 and 15:00 land in files ending "-14.log" and
        /// "-15.log". Switching and writing both happen under logLock, and each line is flushed
        /// right after it is written.
        /// </summary>
        private void WriteLogLine(string message) {
            // Until Initialize sets logDirectory, nothing is written to any file.
            if(string.IsNullOrEmpty(logDirectory)) return;
            DateTime now = DateTime.Now;
            string stamp = now.ToString("yy-MM-dd-HH");
            lock (logLock) {
                if (logFileStamp != stamp) {
                    if (logWriter != null) {
                        logWriter.Close();
                        logWriter.Dispose();
                    }
                    // AppendText keeps the earlier lines when the same hour's file is opened
                    // again, for example after ShutdownLog or a restart within that hour.
                    logWriter = TextWriter.Synchronized(System.IO.File.AppendText(logDirectory + stamp + ".log"));
                    logFileStamp = stamp;
                }
                logWriter.WriteLine(message);
                logWriter.Flush();
            }
        }
        /// <summary>
        /// Sends back the server files that the client does not already hold in the same version.
        /// The folder is the header text after the 21-character "&lt;SEND-FILES-TO-SERVER" tag.
        /// Each server file whose filename and checksum pair has no match in the client's table 0,
        /// compared without regard to case, is read whole into the reply. For example, a client row
        /// with an older checksum for a file does not match, so the file's current bytes are sent.
        /// </summary>
        private void SendChangedFiles(MercatorClientServer.ClientInfo client, string header, DataSet request) {
            DataTable files = new DataTable();
            files.Columns.Add("filename", typeof(string));
            files.Columns.Add("fileblob", typeof(byte[]));
            DataSet response = new DataSet("Files");
            response.Tables.Add(files);
            DataTable serverFiles = MercatorApi.Api.DirectoryContentSha1(header.Substring(21));
            serverFiles.CaseSensitive = false;
            request.Tables[0].CaseSensitive = false;
            foreach (DataRow row in serverFiles.Rows) {
                if (request.Tables[0].Select(String.Format("filename='{0}' and sha1checksum='{1}'", MercatorApi.Api.UnquoteSql(row["filename"].ToString()), row["sha1checksum"])).Length == 0) {
                    try {
                        files.Rows.Add(new object[] {row["filename"], System.IO.File.ReadAllBytes(row["filename"].ToString())});
                    }
                    catch (Exception ex) {
                        // The first file that cannot be read cancels the whole reply and sends an
                        // error text instead of a DataSet; no partial file list goes out.
                        SendReply(client, McdProtocolEnum.Base64Envelope, MercatorApi.Api.StringToBytes("UNABLE TO READ SPECIFIED FILE ON SERVER: " +
                            row["filename"].ToString() + ", " + ex.Message, Encoding.UTF8));
                        return;
                    }
                }
            }
            SendDataSet(client, response);
        }
        /// <summary>
        /// Writes each received file to the path in its filename column, creating folders as
        /// needed, and answers with a one-row Status table. The status starts as "UNSET" and
        /// becomes "OK" only after every file is written. The first failure reports that file and
        /// stops, and files written before it stay in place.
        /// </summary>
        private void SaveReceivedFiles(MercatorClientServer.ClientInfo client, string header, DataSet request) {
            DataTable statusTable = new DataTable("Status");
            statusTable.Columns.Add("Status", typeof(string));
            DataSet response = new DataSet("Files");
            response.Tables.Add(statusTable);
            response.Tables[0].Rows.Add("UNSET");
            string target = header.Substring(11);
            foreach (DataRow row in request.Tables[0].Rows) {
                string fileName = row["filename"].ToString();
                try {
                    System.IO.Directory.CreateDirectory(MercatorApi.Api.JustPath(fileName));
                    System.IO.File.WriteAllBytes(fileName, (byte[])row["fileblob"]);
                }
                catch (Exception ex) {
                    response.Tables[0].Rows[0][0] = "ERROR PUSHING FILE " + fileName + ", " + ex.Message;
                    SendDataSet(client, response);
                    return;
                }
            }
            response.Tables[0].Rows[0][0] = "OK";
            SendDataSet(client, response);
        }
        /// <summary>
        /// Loads the client's tables into temporary tables and runs the header as SQL, all in one
        /// transaction. Request table i must belong to row i of PosSrvTabl, because tables are
        /// matched by position; each is shifted by the time offset and bulk copied to
        /// MERCATOR_TEMP_ plus its name. Any failure puts the error in the Status table and rolls
        /// back; success commits and answers "OK".
        /// </summary>
        private void ImportTables(MercatorClientServer.ClientInfo client, string header, DataSet request) {
            DataTable statusTable = new DataTable("Status");
            statusTable.Columns.Add("Status", typeof(string));
            DataSet response = new DataSet("Files");
            response.Tables.Add(statusTable);
            response.Tables[0].Rows.Add("UNSET");
            TimeSpan offset = new TimeSpan();
            // The offset is the server's current UTC offset minus the client's offset in Header
            // column 2; for example, server +02:00 and client +01:00 give +01:00, which is passed
            // to ApplyDateTimeOffsetToDataTable. Without a utcoffset column the offset stays zero.
            if (request.Tables["Header"].Columns.Contains("utcoffset")) {
                TimeSpan localOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                offset = localOffset.Subtract((TimeSpan)request.Tables["Header"].Rows[0][2]);
            }
            using (var connection = new MercatorApi.MercatorSqlConnection(ServiceConfig.ConnectString, false)) {
                if (connection.Connection == null) {
                    response.Tables[0].Rows[0][0] = "Open local DMBS error";
                    SendDataSet(client, response);
                    return;
                }
                // An early return inside this using disposes the uncommitted transaction, and
                // SqlTransaction rolls back on dispose, undoing the bulk copies already made.
                using (System.Data.SqlClient.SqlTransaction transaction = connection.Connection.BeginTransaction()) {
                    int tableIndex = 0;
                    foreach (DataRow tableRow in request.Tables["PosSrvTabl"].Rows) {
                        string tableName = tableRow["tablename"].ToString();
                        MercatorApi.Api.ApplyDateTimeOffsetToDataTable(request.Tables[tableIndex], offset);
                        if (!MercatorApi.Api.BulkDataTable(request.Tables[tableIndex],
                            "MERCATOR_TEMP_" + tableName, connection.Connection, transaction, tableName)) {
                            response.Tables[0].Rows[0][0] = tableName + " " + MercatorApi.Api.LastError;
                            SendDataSet(client, response);
                            return;
                        } 
                        tableIndex++;
                    }
                    using (SqlCommand sqlCommand = new SqlCommand("", connection.Connection, transaction)) {
                        StringBuilder setupCommands = new StringBuilder();
                        // Setup calls are built in a fixed order: all resets first, then all
                        // machine checks, then the foreign-key checks, and only for the pairs the
                        // header names as 'ACTION','TABLE'. For example, a header containing
                        // 'CHECK_ALL_FROM_SERVER_MACHINE','ITEMS' adds one exec for ITEMS.
                        foreach (string setupAction in new string[] { "RESET_IDENTITY_IF_TABLE_EMPTY_XXXXX", "CHECK_ALL_FROM_SERVER_MACHINE", "CHECK_FOREIGN_KEYS_UPON_COMMIT" }) {
                            foreach (DataRow tableRow in request.Tables["PosSrvTabl"].Rows) {
                                string tableName = tableRow["tablename"].ToString();
                                if (header.Contains("'" + setupAction + "','" + tableName + "'")) {
                                    setupCommands.AppendFormat(String.Format("exec SP_MERCATOR_DBSETUP '{0}', '{1}'\r\n", setupAction, tableName.Replace("'", "''")));
                                }
                            }
                        }
                        if (setupCommands.Length > 0) {
                            sqlCommand.CommandText = setupCommands.ToString();
                            // Each result set from the setup batch rewrites the header: the quoted
                            // value of its first row's desc column, with trailing spaces removed,
                            // is replaced by the quoted value of its column 1 before the header
                            // runs.
                            DataSet setupResults = MercatorApi.Api.Zselect(connection.Connection, sqlCommand);
                            if (setupResults == null) {
                                response.Tables[0].Rows[0][0] = "FAILED MSSQL SERVER POSTPROCESSING : " + MercatorApi.Api.LastError;
                                SendDataSet(client, response);
                                return;
                            }
                            foreach (DataTable resultTable in setupResults.Tables) {
                                if (resultTable.Rows.Count > 0) {
                                    header = header.Replace("'" + resultTable.Rows[0]["desc"].ToString().TrimEnd() + "'",
                                        "'" + resultTable.Rows[0][1] + "'");
                                }
                            }
                        }
                        sqlCommand.CommandText = header;
                        // The rewritten header runs as one SQL batch inside the same transaction
                        // as the bulk copies.
                        if (!MercatorApi.Api.SqlExec(sqlCommand)) {
                            StringBuilder errors = new StringBuilder(MercatorApi.Api.LastError);
                            // SQL Server reports constraint conflicts as error 547. For
                            // constraints starting with FK_FDK_RECEIPT_PART_, the error text is
                            // extended with the details of the matching receipts, found by joining
                            // on term, clerk, ack, account and receipt number.
                            if (MercatorApi.Api.LastSqlErrorNo == 547) {
                                string constraint = MercatorApi.Api.StrExtract(errors.ToString(), "FOREIGN KEY constraint \"", "\"");
                                if (!constraint.StartsWith("FK_FDK_RECEIPT_PART_")) {
                                    constraint = MercatorApi.Api.StrExtract(errors.ToString(), "FK_\\w+", "\\w+");
                                }
                                if (constraint.StartsWith("FK_FDK_RECEIPT_PART_")) {
                                    sqlCommand.CommandText = "SELECT RECEIPTS.RECEIPT_STARTED AS BROKEN_FOREIGN_KEY_DATE" +
                                        ", RECEIPTS.TERM AS BROKEN_FOREIGN_KEY_TERM" +
                                        ", RECEIPTS.CLERK AS BROKEN_FOREIGN_KEY_CLERK" +
                                        ", RECEIPTS.ACK AS BROKEN_FOREIGN_KEY_ACK" +
                                        ", RECEIPTS.ACCTNBR AS BROKEN_FOREIGN_KEY_ACCTNBR" +
                                        ", RECEIPTS.RECEIPT AS BROKEN_FOREIGN_KEY_RECEIPTNBR" +
                                        " FROM FDK_RECEIPT_PART, RECEIPTS WHERE FDK_RECEIPT_PART.TERM=RECEIPTS.TERM AND FDK_RECEIPT_PART.CLERK=RECEIPTS.CLERK" +
                                        " AND FDK_RECEIPT_PART.ACK=RECEIPTS.ACK AND FDK_RECEIPT_PART.ACCTNBR=RECEIPTS.ACCTNBR AND FDK_RECEIPT_PART.RECEIPT=RECEIPTS.RECEIPT" +
                                        " AND RECEIPTS.RECEIPT_STARTED=@BROKEN_FOREIGN_KEY_DATE";
                                    sqlCommand.Parameters.AddWithValue("@BROKEN_FOREIGN_KEY_DATE", constraint).SqlDbType = System.Data.SqlDbType.Char;
                                    var brokenKeys = MercatorApi.Api.Zselect(connection.Connection, sqlCommand);
                                    if (brokenKeys != null) {
                                        if (brokenKeys.Tables.Count > 0) {
                                            if (brokenKeys.Tables[0].Rows.Count > 0) {
                                                errors.AppendLine();
                                                foreach (DataRow row in brokenKeys.Tables[0].Rows) {
                                                    errors.AppendFormat("#{0} clerk {1}, ack '{2}', receipt #{3}, {4}, term {5}",
                                                        row["BROKEN_FOREIGN_KEY_ACCTNBR"],
                                                        row["BROKEN_FOREIGN_KEY_CLERK"],
                                                        row["BROKEN_FOREIGN_KEY_ACK"],
                                                        row["BROKEN_FOREIGN_KEY_RECEIPTNBR"],
                                                        row["BROKEN_FOREIGN_KEY_DATE"],
                                                        row["BROKEN_FOREIGN_KEY_TERM"]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // On failure the full header is logged, the transaction is rolled
                            // back, and the combined error text becomes the status.
                            Log(request.Tables["Header"].Rows[0][0].ToString(), "AN ERROR OCCURED: " + errors.ToString() + "**** " + header + " ****");
                            MercatorApi.Api.SafeRollback(transaction);
                            response.Tables[0].Rows[0][0] = errors.ToString();
                            SendDataSet(client, response);
                            return;
                        }
                        MercatorApi.Api.SafeCommit(transaction);
                        response.Tables[0].Rows[0][0] = "OK";
                        SendDataSet(client, response);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Runs a query for CRY10 and returns bytes that the caller sends as they are: "ERROR="
        /// plus a message on failure, "DATASET" when there are no tables, and otherwise the DataSet
        /// XML with its schema. A query starting with "DIRECTORY-CONTENT-SHA1:" lists the folder
        /// named after those 23 characters instead of querying SQL. Exceptions are caught and
        /// returned as "ERROR=" text, with any inner message on a new line.
        /// </summary>
        private byte[] QueryDataSet(string name, string description, string query) {
            Log(name, description);
            try {
                byte[] result = null;
                DataSet dataSet;
                if (query.StartsWith("DIRECTORY-CONTENT-SHA1:")) {
                    dataSet = new DataSet("Files");
                    dataSet.Tables.Add(MercatorApi.Api.DirectoryContentSha1(query.Substring(23)));
                }
                else {
                    dataSet = MercatorApi.Api.Zselect(ServiceConfig.ConnectString, query);
                }
                if (dataSet == null) {
                    result = MercatorApi.Api.StringToBytes("ERROR=" + MercatorApi.Api.LastError, Encoding.UTF8);
                    Log(name, " " + MercatorApi.Api.LastError + "**** " + query + " ****");
                }
                else if (dataSet.Tables.Count==0) {
                    result = MercatorApi.Api.StringToBytes("DATASET", Encoding.UTF8);
                    Log(name, " EMPTY DATASET**** " + query + " ****");
                }
                else {
                    foreach (DataTable table in dataSet.Tables) {
                        // sha1checksum columns are removed from every table before sending,
                        // including from a directory listing.
                        if (table.Columns.Contains("sha1checksum")) {
                            table.Columns.Remove("sha1checksum");
                        }
                    }
                    // Trailing-space trimming is skipped when the description starts with
                    // "UAPSRV_DATABASE_PULL:".
                    if (!description.StartsWith("UAPSRV_DATABASE_PULL:")) {
                        MercatorApi.Api.TrimEndDataSet(dataSet, false, true);
                    } 
                    // A one-row utcoffset table holding the server's current UTC offset is added
                    // as the last table.
                    dataSet.Tables.Add(new DataTable("utcoffset"));
                    dataSet.Tables["utcoffset"].Columns.Add("utcoffset", typeof(TimeSpan));
                    dataSet.Tables["utcoffset"].Rows.Add(new object[] {TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now)});
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                        dataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
                        result = stream.ToArray();
                    }
                }
                return result;
            }
            catch (Exception ex) {
                Log(name, " " + ex.Message + (ex.InnerException != null ? "\r\n" + ex.InnerException.Message : "") + "**** " + query + " ****");
                return MercatorApi.Api.StringToBytes("ERROR=" + ex.Message + (ex.InnerException != null ? "\r\n" + ex.InnerException.Message : ""), Encoding.UTF8);
            }
        }
        /// <summary>
        /// Runs the command text for CRY11 against ConnectString. The dispatcher adds the "KO="
        /// prefix, so the reply is "KO=OK" on success or "KO=" plus the API's last error.
        /// </summary>
        private string ExecuteCommand(string name, string description, string commandText) {
            Log(name, description);
            using (SqlCommand sqlCommand = new SqlCommand(commandText)) {
                if (MercatorApi.Api.SqlExec(ServiceConfig.ConnectString, sqlCommand))
                    return "OK";
                else
                    return MercatorApi.Api.LastError;
            }
        }
        /// <summary>
        /// Bulk copies the client's table 0 into POS_SERVER_PAGE_XFER without a transaction, then
        /// returns all rows of that table, ordered by listguid and datarowguid, as a DataSet.
        /// Errors are answered as envelope text, not as a Status table.
        /// </summary>
        private void ExchangePages(MercatorClientServer.ClientInfo client, string header, DataSet request) {
            using (var connection = new MercatorApi.MercatorSqlConnection(ServiceConfig.ConnectString)) {
                if (connection.Connection == null) {
                    SendReply(client, McdProtocolEnum.Base64Envelope, MercatorApi.Api.StringToBytes("Error Open Local Database: " + MercatorApi.Api.LastError, Encoding.UTF8));
                    return;
                }
                string listGuid = header.Substring(9);
                if (!MercatorApi.Api.BulkDataTable(request.Tables[0], "POS_SERVER_PAGE_XFER", connection.Connection, null, "PAGE_XFER")) {
                    SendReply(client, McdProtocolEnum.Base64Envelope, MercatorApi.Api.StringToBytes("Error Writing to Local Database: ", Encoding.UTF8));
                    return;
                }
                string selectText = "SELECT * FROM POS_SERVER_PAGE_XFER ORDER BY listguid, datarowguid";
                DataSet pages = MercatorApi.Api.Zselect(connection, selectText, new MercatorApi.MercatorSqlParam("@listguid", listGuid, System.Data.SqlDbType.Char));
                if (pages == null) {
                    SendReply(client, McdProtocolEnum.Base64Envelope, MercatorApi.Api.StringToBytes("Error Reading from Local Database: " + MercatorApi.Api.LastError, Encoding.UTF8));
                    return;
                }
                MercatorApi.Api.TrimEndDataTable(pages.Tables[0]);
                SendDataSet(client, pages);
            }
        }
        /// <summary>
        /// Bulk copies the client's table 0 into POS_SERVER_PAGE_XFER, then runs
        /// MERCATOR_PAGE_XFER2TABL on the same connection, with no transaction around the two
        /// steps. The result is reported in a one-row Status table that ends as either an error
        /// text or "OK".
        /// </summary>
        private void ImportPages(MercatorClientServer.ClientInfo client, string header, DataSet request) {
            DataTable statusTable = new DataTable("Status");
            statusTable.Columns.Add("Status", typeof(string));
            DataSet response = new DataSet("Files");
            response.Tables.Add(statusTable);
            response.Tables[0].Rows.Add("UNSET");
            using (var connection = new MercatorApi.MercatorSqlConnection(ServiceConfig.ConnectString)) {
                if (connection.Connection == null) {
                    response.Tables[0].Rows[0][0] = "Open local DMBS error: " + MercatorApi.Api.LastError;
                    SendDataSet(client, response);
                    return;
                }
                if (!MercatorApi.Api.BulkDataTable(request.Tables[0], "POS_SERVER_PAGE_XFER", connection.Connection, null, "PAGE_XFER")) {
                    response.Tables[0].Rows[0][0] = "Error Writing to Local Database: " + MercatorApi.Api.LastError;
                    SendDataSet(client, response);
                    return;
                }
                using (System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand("EXEC MERCATOR_PAGE_XFER2TABL", connection.Connection)) {
                    if (!MercatorApi.Api.SqlExec(sqlCommand)) {
                        response.Tables[0].Rows[0][0] = "Error Parsing to Local Database: " + MercatorApi.Api.LastError;
                        SendDataSet(client, response);
                        return;
                    }
                    response.Tables[0].Rows[0][0] = "OK";
                    SendDataSet(client, response);
                    return;
                }
            }
        }
        /// <summary>
        /// Answers CRY0; the dispatcher sends it as "KO=ONLINE".
        /// </summary>
        private string GetStatus() {
            return "ONLINE";
        }
        /// <summary>
        /// Answers CRY1 by logging the name. It returns true whenever Log returns normally, which
        /// gives the reply "TROLOLOHELLYEAH".
        /// </summary>
        private bool LogCheckIn(string name) {
            try {
                Log(name, "CRY1");
            }
            catch (Exception ex) {
                Log(name, "CRY1 exception: " + ex.Message + (ex.InnerException == null ? "" : "\r\n" + ex.InnerException.Message));
                return false;
            }
            return true;
        }
        /// <summary>
        /// Works like LogCheckIn but for CRY2; afterwards the dispatcher closes the connection.
        /// </summary>
        private bool LogCheckOut(string name) {
            try {
                Log(name, "CRY2");
            }
            catch (Exception ex) {
                Log(name, "CRY2 exception: " + ex.Message + (ex.InnerException == null ? "" : "\r\n" + ex.InnerException.Message));
                return false;
            }
            return true;
        }
        /// <summary>
        /// Blocks the thread handling this client for seconds × 1000 ms (3 gives 3000 ms), so the
        /// CRY3 reply is sent only afterwards; the thread id is logged before and after the wait.
        /// </summary>
        private void SleepSeconds(string name, int seconds) {
            Log(name, String.Format("Thread {0} will sleep...", System.Threading.Thread.CurrentThread.ManagedThreadId));
            System.Threading.Thread.Sleep(seconds * 1000);
            Log(name, String.Format("Thread {0} woke up!", System.Threading.Thread.CurrentThread.ManagedThreadId));
        }
        /// <summary>
        /// Registers a caller handle so that every later Log line is also sent to its pipe; a
        /// handle that is already registered remains as a single entry.
        /// </summary>
        private void AddCaller(IntPtr caller) {
            Log("Telegraph to native client #",
            "Add caller IntPtr " + caller.ToString());
            ServiceConfig.Callers.TryAdd(caller, null);
        }
        /// <summary>
        /// Unregisters a caller handle; removing a handle that is not registered does nothing
        /// beyond writing the log line.
        /// </summary>
        private void RemoveCaller(IntPtr caller) {
            Log("Telegraph to native client #",
            "cancel caller IntPtr " + caller.ToString());
            object removedValue;
            ServiceConfig.Callers.TryRemove(caller, out removedValue);
        }
    }
}
