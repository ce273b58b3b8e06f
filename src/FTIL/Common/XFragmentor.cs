/*
 * Frames messages for the TCP link and opens those frames again. Fragmentation optionally deflates
 * a message and prefixes it with its length as five ASCII digits. XPacketOpener splits a byte
 * stream back into messages and keeps any unfinished tail for the next call. Methods converts
 * between sequential-layout structures and their bytes through unmanaged memory.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Remote.Subscriber;

namespace FTIL.Common
{
    /// <summary>Makes the frames of the MIS link: five ASCII digits of length, then the (compressed) message.</summary>
    public class XFragmentor
    {
        public byte[] Compress(byte[] message)
        {
            // Compression happens only when COMPRESSION_ALGORITHM is 2; otherwise the message
            // passes through unchanged, so both ends must use the same setting.
            if (RemoteSubscriberConstants.Instance.COMPRESSION_ALGORITHM != 2)
                return message;
            using (MemoryStream output = new MemoryStream())
            {
                // The deflate stream is disposed before ToArray so that its final block is flushed
                // into the output.
                using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
                    deflate.Write(message, 0, message.Length);
                return output.ToArray();
            }
        }

        public byte[] Decompress(byte[] payload)
        {
            if (RemoteSubscriberConstants.Instance.COMPRESSION_ALGORITHM != 2)
                return payload;
            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream deflate = new DeflateStream(new MemoryStream(payload), CompressionMode.Decompress))
                    deflate.CopyTo(output);
                return output.ToArray();
            }
        }

        public byte[] Fragmentation(byte[] message)
        {
            byte[] compressed = Compress(message);
            byte[] frame = new byte[compressed.Length + 5];
            // The prefix is the compressed length, so 271 bytes becomes "00271"; anything over
            // 99999 gives six digits, which overflow the five-byte slot and make CopyTo throw.
            Encoding.ASCII.GetBytes(Methods.PadLeft(compressed.Length)).CopyTo(frame, 0);
            compressed.CopyTo(frame, 5);
            return frame;
        }
    }

    public class XPacketOpener
    {
        private XFragmentor m_Fragmentor;

        public XPacketOpener(XFragmentor fragmentor)
        {
            m_Fragmentor = fragmentor;
        }

        /// <summary>Opens every whole frame of pending + data; an unfinished tail is kept in pending.</summary>
        public ArrayList Defragmentation(byte[] data, ref byte[] pending)
        {
            // Any leftover bytes go in front of the new data so that a frame split across reads is
            // joined back together.
            byte[] buffer = data;
            if (pending != null)
            {
                buffer = new byte[pending.Length + data.Length];
                Buffer.BlockCopy(pending, 0, buffer, 0, pending.Length);
                Buffer.BlockCopy(data, 0, buffer, pending.Length, data.Length);
            }
            pending = null;

            ArrayList messages = new ArrayList();
            int position = 0;
            while (buffer.Length - position >= 5)
            {
                // NumberStyles.None accepts digits only, so a header that is not five digits
                // throws FormatException.
                int length = int.Parse(Encoding.ASCII.GetString(buffer, position, 5), NumberStyles.None, CultureInfo.InvariantCulture);
                // If the payload has not fully arrived yet, parsing stops and the frame waits in
                // pending.
                if (buffer.Length - position - 5 < length)
                    break;
                byte[] payload = new byte[length];
                Buffer.BlockCopy(buffer, position + 5, payload, 0, length);
                messages.Add(m_Fragmentor.Decompress(payload));
                position += 5 + length;
            }

            // Example: "00003abc00005xy" yields the payload "abc" and keeps "00005xy" pending; a
            // tail shorter than 5 bytes is kept the same way.
            if (position < buffer.Length)
            {
                pending = new byte[buffer.Length - position];
                Buffer.BlockCopy(buffer, position, pending, 0, pending.Length);
            }
            return messages;
        }
    }

    public static class Methods
    {
        public static string PadLeft(int length)
        {
            // For example, 42 becomes "00042"; numbers longer than five digits are not shortened.
            return length.ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');
        }

        public static void StructToBytes(object structure, out byte[] bytes)
        {
            // The size comes from the marshalled layout, so it is 271 for TagBcastMessageString.
            int size = Marshal.SizeOf(structure);
            bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                // The unmanaged buffer is freed in finally, even when marshalling throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        // A shorter message fills the structure's head; the rest stays zero.
        public static object BytesToStruct(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            byte[] whole = new byte[size];
            // Input longer than the structure is cut off: 300 bytes into a 271-byte layout drops
            // the last 29.
            Buffer.BlockCopy(bytes, 0, whole, 0, Math.Min(size, bytes.Length));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(whole, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
