using System;
using System.Text;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
namespace McdHost
{
    /// <summary>
    /// IPC Client, Write only, to assist
    /// in IPC messages relaying to the Host's Systray.
    /// </summary>
    internal class PipeNotifier
    {
        /// <summary>
        /// Messages to Systray application
        /// </summary>
        /// <param name="message">Message to send to Systray</param>
        /// <param name="pipeName">Name of the Named Pipe to send too</param>
        /// <param name="timeout">Milliseconds to wait for the connection</param>
        public void SendMessageToPipe(String message, String pipeName, Int32 timeout = 1000)
        {
            NamedPipeClientStream pipe = null;
            try
            {

                pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                pipe.Connect(timeout); // wait till connect

                byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
                pipe.BeginWrite(data, 0, data.Length, new AsyncCallback(OnWriteCompleted), pipe);
            }
            catch
            {
                if (pipe != null)
                    pipe.Dispose();
            }
        }

        /// <summary>
        /// Callback for AsyncWrite
        /// </summary>
        /// <param name="result">Transmit operation status for Systray</param>
        private void OnWriteCompleted(IAsyncResult result)
        {
            try
            {
                NamedPipeClientStream pipe = (NamedPipeClientStream)result.AsyncState;
                pipe.EndWrite(result);
                pipe.Flush();
                pipe.Close();
                pipe.Dispose();
            }
            catch
            {
                ((NamedPipeClientStream)result.AsyncState).Dispose();
            }
        }
    }
}
