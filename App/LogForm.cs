using System;
using System.Windows.Forms;

using MercatorApi;
using MercatorCryptorEngine;
using MercatorIni;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using System.Reflection;
using System.Text;

namespace App
{
    /// <summary>
    /// Klasse das Haupt-Fensters.<br />
    /// </summary>
    public class LogForm : Form
    {
        #region Window - Methodes

        /// <summary>
        /// Shared with the code that created this form; its InstanceName goes into the title and
        /// log lines, and its LogFormClosed flag is set when the window closes.
        /// </summary>
        ClientSettings _Settings;
        MessageListener _Listener;
        /// <summary>
        /// Stays null when the connection fails, and ClosingMainForm uses that null to decide
        /// whether to send the closing message.
        /// </summary>
        Socket _ServerSocket;

        string _ShareCode;

        List<string> _Messages = new List<string>();

        /// <summary>
        /// ctor<br />
        /// </summary>
        public LogForm(ClientSettings settings)
        {
            _Settings = settings;

            // Must come before the title assignment, because InitializeComponent sets Text itself
            // and would overwrite the translated title.
            InitializeComponent();

            Text = Localizer.Translate(Strings.Get(519)) + Strings.Get(2952) + _Settings.InstanceName;
        }

        void ShownMainForm(object sender, EventArgs e)
        {
            IniFile iniFile = new IniFile(Api.AddBS(
                Api.JustPath(Assembly.GetExecutingAssembly().Location)) +
                Strings.Get(2495));

            _ShareCode = iniFile.IniReadValue(Strings.Get(2536), Strings.Get(2569)).Trim();

            string strPort = iniFile.IniReadValue(Strings.Get(2536), Strings.Get(2594)).Trim();

            int port = 5060;

            // int.TryParse sets port to 0 when it fails (empty, missing or non-numeric value), so
            // 5060 has to be assigned again here.
            if (!int.TryParse(strPort, out port))
            {
                port = 5060;
            }

            string szFullServer = "127.0.0.1:" + port.ToString();

            IPEndPoint serverEP = new IPEndPoint(IPAddress.Loopback, port);

            _ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                _ServerSocket.Connect(serverEP);

                byte[] data = CreateIpcMessage(Strings.Get(2643));

                _ServerSocket.Send(data);

                HandleReceivedMessage(string.Format(
                    Localizer.Translate(Strings.Get(735)),
                    szFullServer, Strings.Get(2536) + _Settings.InstanceName));
            }
            catch (Exception exp)
            {
                // The socket is dropped and set to null so that closing the form does not try to
                // send on a socket that never connected.
                _ServerSocket.Dispose();
                _ServerSocket = null;

                m_TbDbg.Text = string.Format(Localizer.Translate(Strings.Get(587)),
                    szFullServer, Strings.Get(2536) + _Settings.InstanceName) + exp.Message;

                // Returning here means no MessageListener is started, and only the error text is
                // shown in the log box.
                return;
            }

            try
            {
                _Listener = new MessageListener();

                _Listener.MessageReceived += HandleReceivedMessage;

                // The listener's name includes this window's handle, which exists by now because
                // Shown fires after the handle is created; received messages go through
                // HandleReceivedMessage.
                _Listener.Start(Strings.Get(2666) + Handle.ToString());

                HandleReceivedMessage(string.Format(
                    Localizer.Translate(Strings.Get(837)),
                    Handle, Strings.Get(2691)));
            }
            catch (Exception exp)
            {
                HandleReceivedMessage(string.Format(
                    Localizer.Translate(Strings.Get(837)),
                    Handle, exp.Message));
            }
        }

        Byte[] CreateIpcMessage(string code)
        {
            // The message text embeds the request code and this window's handle, so each open log
            // window sends a different message.
            string ipcString = Strings.Get(2723) + code +
                    Strings.Get(2748) + Handle.ToString() + Strings.Get(2799);

            // The key is the first 24 characters of Api.Xsha1 over a fixed prefix plus the share
            // code from the ini file, so both ends need the same share code to read the message.
            CryptorEngine.SecurityKey = Api.Left(Api.Xsha1(Strings.Get(2826) + _ShareCode), 24);

            ipcString = CryptorEngine.Encrypt(ipcString, false);

            // CryptorEngine keeps its key in static state, and it is replaced again as soon as
            // this one Encrypt call is done.
            CryptorEngine.SecurityKey = "";

            byte[] content = Encoding.UTF8.GetBytes(ipcString);

            // The frame holds a type byte 1 at offset 0, the payload length as four bytes from
            // BitConverter in host byte order at offsets 1 to 4, a zero byte at offset 5, and the
            // UTF-8 payload from offset 6. For a 40-byte payload, data is 46 bytes long.
            byte[] data = new byte[6 + content.Length];

            data[0] = 1;

            data[5] = 0;

            Array.Copy(BitConverter.GetBytes(content.Length), 0, data, 1, 4);

            Array.Copy(content, 0, data, 6, content.Length);

            return data;
        }

        public delegate void AppendLogHandler(string NewMessage);

        void HandleReceivedMessage(string NewMessage)
        {
            try
            {
                // When called from a thread other than the one that owns the form, the call is
                // sent back to the UI thread through Invoke, because only that thread may change
                // m_TbDbg.
                if (InvokeRequired)
                {
                    Invoke(new AppendLogHandler(HandleReceivedMessage), NewMessage);
                }
                else
                {
                    // Print the message
                    _Messages.Add(NewMessage);

                    // Check how many messages are being displayed:
                    // If we are above 100 messages, remove the first (oldest) one
                    if (_Messages.Count > 100)
                    {
                        // Keeps at most 100 lines: the 101st message pushes out the oldest one,
                        // and the whole text box is then rebuilt from the list.
                        _Messages.RemoveAt(0);
                    }

                    // Use a StringBuilder to concatenate messages into a single string
                    StringBuilder sb = new StringBuilder();
                    foreach (string Message in _Messages)
                    {
                        // Append each message, followed by a newline
                        sb.AppendLine(Message);
                    }

                    // Display the concatenated string
                    m_TbDbg.Text = sb.ToString();

                    // Placing the caret at the end of the text before ScrollToCaret keeps the
                    // newest line in view.
                    m_TbDbg.SelectionStart = sb.Length;
                    m_TbDbg.ScrollToCaret();
                }
            }
            catch
            {
            }
        }

        private void ClosingMainForm(object sender, FormClosingEventArgs e)
        {
            if (this._ServerSocket != null)
            {
                try
                {
                    // Sends the closing request code in the same framed, encrypted form used at
                    // startup, then disconnects and releases the socket.
                    byte[] data = CreateIpcMessage(Strings.Get(2696));

                    this._ServerSocket.Send(data);

                    this._ServerSocket.Disconnect(false);
                    this._ServerSocket.Dispose();
                    this._ServerSocket = null;
                }
                catch
                {
                    this._ServerSocket.Dispose();
                }
            }

            // Set whether or not the closing message could be sent, so the owner of the settings
            // sees that this window has closed.
            _Settings.LogFormClosed = true;
        }

        private TextBox m_TbDbg;

        /// <summary>
        /// Überschreiben des "Dispose"-Aufrufes.<br />
        /// </summary>
        /// <param name="disposing">"true", wenn ein Verwurf stattfindet.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows-Form-Managed-Codes

        /// <summary>
        /// Methode für das Anlegen der Steuerelemente.<br />
        /// </summary>
        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogForm));

            // 
            // Meldungen
            // 
            this.m_TbDbg = new System.Windows.Forms.TextBox();

            this.SuspendLayout();

            // m_TbDbg
            this.m_TbDbg.BackColor = System.Drawing.Color.White;
            this.m_TbDbg.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_TbDbg.Location = new System.Drawing.Point(0, 0);
            this.m_TbDbg.Multiline = true;
            this.m_TbDbg.Name = Strings.Get(2875);
            this.m_TbDbg.ReadOnly = true;
            this.m_TbDbg.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.m_TbDbg.Size = new System.Drawing.Size(885, 456);
            this.m_TbDbg.TabIndex = 0;

            // LogForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(885, 456);
            this.Controls.Add(this.m_TbDbg);
            this.Icon = (System.Drawing.Icon)resources.GetObject(Strings.Get(2892));
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = Strings.Get(2913);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Strings.Get(519);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ClosingMainForm);
            this.Shown += new System.EventHandler(this.ShownMainForm);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        #endregion

        IContainer components;
    }
}
