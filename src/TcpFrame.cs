/*
 * Frames messages on the TCP link as '#', then a four-digit total length that includes those five
 * header characters, then the ASCII content. For example, a 10-character content is sent as
 * "#0015" followed by the content. ReadContentAsync resynchronises on '#', reads the length, then
 * reads exactly the remaining bytes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LinklyTcpRestBridge
{
    internal static class TcpFrame
    {
        public static async Task<string> ReadContentAsync(NetworkStream stream, CancellationToken token)
        {
            int firstByte;
            do
            {
                firstByte = await ReadByteAsync(stream, token).ConfigureAwait(false);
                // Bytes before '#' are skipped; if the connection closes first, the read ends with
                // EndOfStreamException.
                if (firstByte < 0) throw new EndOfStreamException();
            }
            while (firstByte != '#');

            byte[] lengthBytes = await ReadExactAsync(stream, 4, token).ConfigureAwait(false);
            string lengthText = Encoding.ASCII.GetString(lengthBytes);
            int totalLength;
            // A length under 5 cannot cover the header and would make totalLength - 5 negative.
            if (!int.TryParse(lengthText, out totalLength) || totalLength < 5)
            {
                throw new InvalidDataException("Invalid Linkly TCP frame length: " + lengthText);
            }
            byte[] contentBytes = await ReadExactAsync(stream, totalLength - 5, token).ConfigureAwait(false);
            return Encoding.ASCII.GetString(contentBytes);
        }

        public static byte[] Build(string content)
        {
            string c = content ?? "";
            // Character count equals byte count only because ASCII uses one byte per character.
            int len = c.Length + 5;
            return Encoding.ASCII.GetBytes("#" + len.ToString("0000") + c);
        }

        private static async Task<int> ReadByteAsync(NetworkStream stream, CancellationToken token)
        {
            byte[] b = new byte[1];
            int read = await stream.ReadAsync(b, 0, 1, token).ConfigureAwait(false);
            return read == 0 ? -1 : b[0];
        }

        private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int length, CancellationToken token)
        {
            byte[] buffer = new byte[length];
            int offset = 0;
            // ReadAsync may return fewer bytes than asked, so this loops until the buffer is full;
            // a zero-byte read means the peer closed mid-frame.
            while (offset < length)
            {
                int read = await stream.ReadAsync(buffer, offset, length - offset, token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
