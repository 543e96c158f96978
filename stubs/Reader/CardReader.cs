// Stand-in for the Ethernet access-card reader that MelroFen drives through ReaderProtocol. It
// listens on 127.0.0.1, answers the framed commands 0x05 (last card presented), 0x02 (read a
// slot), 0x01 (write a slot to the working set) and 0x03 (store the working set) from the 200
// slots it keeps while it runs and, with a 16-character password, runs both directions through
// the AES byte stream that ReaderProtocol.Connect sets up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Reader
{
    /// <summary>
    /// Card reader on a TCP port of 127.0.0.1. A frame is '*', length (data length + 2), data,
    /// inverted byte sum of all before it and '\r'; answers are framed the same way.
    /// </summary>
    public class CardReader : IDisposable
    {
        public const int DefaultPort = 65534;
        public const int SlotCount = 200;
        public const int CardBytes = 17;

        private readonly byte[] Key;
        private readonly TcpListener Listener;
        private readonly Thread AcceptThread;
        private readonly List<TcpClient> Clients = new List<TcpClient>();
        private bool Stopped;

        // Slots answered by 0x02, the working set written by 0x01 and copied to Slots by 0x03,
        // and the last card presented; all guarded by lock (Slots).
        private readonly byte[][] Slots = new byte[SlotCount][];
        private readonly byte[][] WorkingSet = new byte[SlotCount][];
        private byte[] LastCard = new byte[CardBytes];

        /// <summary>
        /// Start listening.
        /// </summary>
        /// <param name="port">TCP port, 0 for any free one</param>
        /// <param name="password">16 characters, null or empty for no encryption</param>

        public CardReader(int port = DefaultPort, string password = null)
        {
            if (!string.IsNullOrEmpty(password))
            {
                if (password.Length != 16)
                    throw new ArgumentException("The password must have 16 characters");
                // Each character gives its low 8 bits, as MainWindow.Connect makes the key.
                Key = new byte[16];
                for (int i = 0; i < Key.Length; i++)
                    Key[i] = (byte)password[i];
            }
            for (int i = 0; i < SlotCount; i++)
            {
                Slots[i] = new byte[CardBytes];
                WorkingSet[i] = new byte[CardBytes];
            }
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            AcceptThread = new Thread(AcceptClients) { IsBackground = true };
            AcceptThread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)Listener.LocalEndpoint).Port; }
        }

        public bool Encrypted
        {
            get { return Key != null; }
        }

        /// <summary>
        /// Number of clients connected now.
        /// </summary>

        public int Connections
        {
            get { lock (Clients) return Clients.Count; }
        }

        /// <summary>
        /// Present a card to the reader, as typed on the console.
        /// </summary>
        /// <param name="text">bits:hexnumber, e.g. 26:1ABCDEF</param>

        public void PresentCard(string text)
        {
            string[] parts = text.Split(':');
            if (parts.Length != 2)
                throw new FormatException("A card is bits:hexnumber, e.g. 26:1ABCDEF");
            int bits = int.Parse(parts[0].Trim());
            string hex = parts[1].Trim();
            if (bits < 0 || bits > 128)
                throw new FormatException("The bit count must be 0 to 128");
            if (hex.Length > 2 * (CardBytes - 1))
                throw new FormatException("The number has more than 16 bytes");

            // Bit count first, then the number aligned to the end.
            byte[] card = new byte[CardBytes];
            card[0] = (byte)bits;
            for (int end = hex.Length, o = CardBytes - 1; end > 0; end -= 2, o--)
            {
                int start = Math.Max(end - 2, 0);
                card[o] = Convert.ToByte(hex.Substring(start, end - start), 16);
            }
            lock (Slots)
                LastCard = card;
        }

        public void Dispose()
        {
            Listener.Stop();
            List<TcpClient> clients;
            lock (Clients)
            {
                Stopped = true;
                clients = new List<TcpClient>(Clients);
            }
            foreach (var client in clients)
                client.Close();
            AcceptThread.Join(1000);
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    lock (Clients)
                    {
                        if (Stopped)
                        {
                            client.Close();
                            return;
                        }
                        Clients.Add(client);
                    }
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (SocketException)
            { }
            catch (ObjectDisposedException)
            { }
        }

        /// <summary>
        /// Answer one client until it disconnects. With a key, its first 16 bytes are the IV of
        /// both directions.
        /// </summary>

        private void Serve(object state)
        {
            var client = (TcpClient)state;
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                AesStream rx = null, tx = null;
                if (Key != null)
                {
                    byte[] iv = new byte[16];
                    for (int i = 0; i < iv.Length; i++)
                        iv[i] = ReadByte(stream, null);
                    rx = new AesStream(Key, iv);
                    tx = new AesStream(Key, iv);
                }
                while (true)
                {
                    byte[] answer = Answer(ReceiveFrame(stream, rx));
                    if (answer != null)
                        SendFrame(stream, tx, answer);
                }
            }
            catch (IOException)
            { }
            catch (SocketException)
            { }
            catch (ObjectDisposedException)
            { }
            finally
            {
                lock (Clients)
                    Clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>
        /// Answer data for a request, null for a request the reader does not know.
        /// </summary>

        private byte[] Answer(byte[] request)
        {
            lock (Slots)
            {
                int slot = request.Length > 1 ? request[1] : 0;
                bool valid_slot = slot >= 1 && slot <= SlotCount;
                switch (request[0])
                {
                    case 0x05:
                        if (request.Length == 1)
                            return Join(new byte[] { 0x05 }, LastCard);
                        break;
                    case 0x02:
                        if (request.Length == 2 && valid_slot)
                            return Join(new byte[] { 0x02, (byte)slot }, Slots[slot - 1]);
                        break;
                    case 0x01:
                        if (request.Length == 2 + CardBytes && valid_slot)
                        {
                            Array.Copy(request, 2, WorkingSet[slot - 1], 0, CardBytes);
                            return new byte[] { 0x01, (byte)slot };
                        }
                        break;
                    case 0x03:
                        if (request.Length == 1)
                        {
                            for (int i = 0; i < SlotCount; i++)
                                Array.Copy(WorkingSet[i], Slots[i], CardBytes);
                            return new byte[] { 0x03 };
                        }
                        break;
                }
                return null;
            }
        }

        private static byte[] Join(byte[] head, byte[] tail)
        {
            byte[] r = new byte[head.Length + tail.Length];
            Array.Copy(head, r, head.Length);
            Array.Copy(tail, 0, r, head.Length, tail.Length);
            return r;
        }

        private static byte ReadByte(Stream stream, AesStream rx)
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return (rx != null) ? rx.Decrypt((byte)b) : (byte)b;
        }

        /// <summary>
        /// Read the next well-formed frame; bytes outside one and frames with a wrong sum are
        /// dropped.
        /// </summary>
        /// <returns>Frame data</returns>

        private static byte[] ReceiveFrame(Stream stream, AesStream rx)
        {
            while (true)
            {
                if (ReadByte(stream, rx) != '*')
                    continue;
                int length = ReadByte(stream, rx);
                if (length < 3)
                    continue;
                byte[] frame = new byte[length + 2];
                frame[0] = (byte)'*';
                frame[1] = (byte)length;
                for (int i = 2; i < frame.Length; i++)
                    frame[i] = ReadByte(stream, rx);
                int sum = 0;
                for (int i = 0; i <= length; i++)
                    sum += frame[i];
                if ((sum & 0xff) == 0xff && frame[length + 1] == '\r')
                {
                    byte[] data = new byte[length - 2];
                    Array.Copy(frame, 2, data, 0, data.Length);
                    return data;
                }
            }
        }

        private static void SendFrame(Stream stream, AesStream tx, byte[] data)
        {
            int length = data.Length + 2;
            byte[] frame = new byte[length + 2];
            frame[0] = (byte)'*';
            frame[1] = (byte)length;
            Array.Copy(data, 0, frame, 2, data.Length);
            int sum = 0;
            for (int i = 0; i < length; i++)
                sum += frame[i];
            frame[length] = (byte)~sum;
            frame[length + 1] = (byte)'\r';
            if (tx != null)
                for (int i = 0; i < frame.Length; i++)
                    frame[i] = tx.Encrypt(frame[i]);
            stream.Write(frame, 0, frame.Length);
        }
    }

    /// <summary>
    /// AES-128 in cipher feedback over whole blocks, a byte at a time: the keystream block is the
    /// encrypted feedback register, and each cipher byte takes the place of the keystream byte it
    /// used in the register. One instance per direction, both starting from the client's IV.
    /// </summary>
    internal class AesStream
    {
        private readonly ICryptoTransform Cipher;
        private readonly byte[] Register = new byte[16];
        private readonly byte[] KeyStream = new byte[16];
        private int Index = 16;

        public AesStream(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            Cipher = aes.CreateEncryptor();
            Array.Copy(iv, Register, Register.Length);
        }

        private byte NextKeyByte()
        {
            if (Index >= KeyStream.Length)
            {
                Cipher.TransformBlock(Register, 0, Register.Length, KeyStream, 0);
                Index = 0;
            }
            return KeyStream[Index];
        }

        public byte Encrypt(byte plain)
        {
            byte cipher = (byte)(plain ^ NextKeyByte());
            Register[Index++] = cipher;
            return cipher;
        }

        public byte Decrypt(byte cipher)
        {
            byte plain = (byte)(cipher ^ NextKeyByte());
            Register[Index++] = cipher;
            return plain;
        }
    }
}
