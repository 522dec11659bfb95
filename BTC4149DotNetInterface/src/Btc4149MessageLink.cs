using System;
using System.IO;
using System.IO.Ports;

namespace BTC4149DotNetInterface
{
    /// <summary>
    /// Sends and receives Btc4149Message frames on the instrument's serial port.
    /// Frame: FRAME_START, message number, payload length, payload bytes, checksum
    /// (the xor of the message number, the payload length and the payload bytes).
    /// The instrument answers each request with a frame of the same message number.
    /// </summary>
    public static class Btc4149MessageLink
    {
        public const byte FRAME_START = 0x02;

        /// <summary>
        /// The length field is one byte. For a 2-byte payload the frame is 6 bytes: start, number,
        /// length, two payload bytes, checksum over bytes 1 to 4.
        /// </summary>
        public static void SendMessage(SerialPort port, Btc4149Message message)
        {
            byte[] frame = new byte[message.PayloadBytes.Length + 4];
            frame[0] = FRAME_START;
            frame[1] = (byte)message.MessageNumber;
            frame[2] = (byte)message.PayloadBytes.Length;
            message.PayloadBytes.CopyTo(frame, 3);
            frame[frame.Length - 1] = computeChecksum(frame, 1, frame.Length - 2);

            port.Write(frame, 0, frame.Length);
        } // End SendMessage()

        /// <summary>
        /// Reads the next frame. Bytes before its FRAME_START are handed to handleByteOutsideFrame, when given.
        /// </summary>
        public static Btc4149Message ReceiveMessage(SerialPort port, Action<int> handleByteOutsideFrame)
        {
            // Blocks until a byte arrives or ReadTimeout passes, which throws TimeoutException.
            int thisByte = port.ReadByte();
            // Only bytes ahead of the frame are searched. A payload byte equal to FRAME_START is
            // read as data, not as a new frame.
            while (thisByte != FRAME_START)
            {
                handleByteOutsideFrame?.Invoke(thisByte);
                thisByte = port.ReadByte();
            }

            // Holds the frame without FRAME_START: number, length, payload, checksum. A length of
            // 2 grows it to 5 bytes.
            byte[] frame = new byte[3];
            frame[0] = (byte)port.ReadByte();
            frame[1] = (byte)port.ReadByte();
            Array.Resize(ref frame, frame[1] + 3);
            for (int index = 2; index < frame.Length; index++)
            {
                frame[index] = (byte)port.ReadByte();
            }

            // Covers the number, length and payload bytes, the same bytes that SendMessage covers.
            if (computeChecksum(frame, 0, frame.Length - 1) != frame[frame.Length - 1])
            {
                throw new InvalidDataException("BTC-4149 frame checksum error.");
            }

            Btc4149Message message = new Btc4149Message();
            message.MessageNumber = (MessageNumberEnum)frame[0];
            message.PayloadBytes = frame.AsSpan(2, frame[1]).ToArray();
            return (message);
        } // End ReceiveMessage()

        /// <summary>
        /// Sends a request and returns the instrument's reply to it.
        /// </summary>
        public static Btc4149Message Exchange(SerialPort port, Btc4149Message request)
        {
            SendMessage(port, request);
            // A null handler drops any bytes that arrive before the reply frame.
            Btc4149Message reply = ReceiveMessage(port, null);
            // A mismatched reply is not skipped. The exchange fails instead.
            if (reply.MessageNumber != request.MessageNumber)
            {
                throw new InvalidDataException("BTC-4149 replied to " + reply.MessageNumber + " instead of " + request.MessageNumber + ".");
            }

            return (reply);
        } // End Exchange()

        private static byte computeChecksum(byte[] bytes, int start, int count)
        {
            byte checksum = 0;
            for (int index = start; index < start + count; index++)
            {
                checksum ^= bytes[index];
            }

            return (checksum);
        } // End computeChecksum()
    }
}
