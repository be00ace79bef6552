using McdServerService;
using System;
using System.Linq;
namespace McdHost
{
    internal class MessageFrame
    {
        /// <summary>
        /// Largest payload a frame may declare, so that a header alone can't make the server reserve up to 2 GB
        /// </summary>
        internal const int MaxPayloadLength = 100 * 1024 * 1024;
        internal int PayloadLength;
        /// <summary>
        /// Client protocol to use when Sending data
        /// </summary>
        internal McdProtocolEnum Protocol = McdProtocolEnum.Base64Envelope;
        internal byte MessageKind;
        internal byte[] Payload;
        internal Int32 WritePosition;
        /// <summary>
        /// Creates a new Data Buffer from a read of the client
        /// </summary>
        /// <param name="frame">array to copy from, Client Sent</param>
        public MessageFrame(byte[] frame)
        {
            try
            {
                Protocol = (McdProtocolEnum)frame[0];
            }
            catch (Exception)
            { }
            if (frame == null || frame.Length < 6)
            {
                throw new ArgumentException("Frame header is incomplete.", "frame");
            }
            MessageKind = frame[5];
            PayloadLength = BitConverter.ToInt32(frame, 1);
            if (PayloadLength < 0 || PayloadLength > MaxPayloadLength || frame.Length - 6 > PayloadLength)
            {
                throw new ArgumentException("Frame payload length is invalid.", "frame");
            }
            Payload = new Byte[PayloadLength];

            Array.Copy(frame, 6, Payload, 0, frame.Length - 6);
            WritePosition = frame.Length - 6;
        }
        /// <summary>
        /// Appends a further read of the client to the payload
        /// </summary>
        /// <param name="data">array to copy from, Client Sent</param>
        internal void Append(byte[] data)
        {
            if (data == null || data.Length > Payload.Length - WritePosition)
            {
                throw new ArgumentException("Data exceeds the declared payload length.", "data");
            }
            Array.Copy(data, 0, Payload, WritePosition, data.Length);
            WritePosition += data.Length;
        }
    }
}
