using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace App
{
    /// <summary>
    /// Receiving end of McdHost's PipeNotifier: each connection to the named pipe carries one UTF-8
    /// message, raised through MessageReceived on a background thread.
    /// </summary>
    internal class MessageListener
    {
        public event Action<string> MessageReceived;

        /// <summary>
        /// Starts listening on the named pipe, connection after connection. Throws when the pipe
        /// can't be made.
        /// </summary>
        public void Start(string pipeName)
        {
            NamedPipeServerStream first = new NamedPipeServerStream(pipeName, PipeDirection.In, 2);
            Thread thread = new Thread(() => Listen(pipeName, first));
            thread.IsBackground = true;
            thread.Start();
        }

        void Listen(string pipeName, NamedPipeServerStream pipe)
        {
            while (true)
            {
                pipe.WaitForConnection();
                // The next instance waits before this one is read, so a sender never finds none.
                NamedPipeServerStream next = new NamedPipeServerStream(pipeName, PipeDirection.In, 2);
                using (pipe)
                using (MemoryStream message = new MemoryStream())
                {
                    pipe.CopyTo(message);
                    MessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                }
                pipe = next;
            }
        }
    }
}
