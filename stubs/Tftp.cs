// Replacement for the Tftp.Net library, which NuGet does not serve here. Own code, holding only the
// members that CreateUploadStates and UploadTftp use; it does a real TFTP (RFC 1350) write in octet
// mode.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public class TftpClient
    {
        private IPEndPoint m_Server;

        /// <summary>
        /// A host that cannot be resolved throws SocketException.
        /// </summary>
        public TftpClient(string host)
        {
            m_Server = new IPEndPoint(Dns.GetHostAddresses(host)[0], 69);
        }

        /// <summary>
        /// Nothing is sent until the transfer is started.
        /// </summary>
        public ITftpTransfer Upload(string filename)
        {
            return new TftpWriteTransfer(m_Server, filename);
        }
    }

    public interface ITftpTransfer
    {
        event Action<ITftpTransfer, TftpTransferProgress> OnProgress;
        event Action<ITftpTransfer> OnFinished;
        event Action<ITftpTransfer, TftpTransferError> OnError;

        TimeSpan RetryTimeout { get; set; }
        int RetryCount { get; set; }

        void Start(Stream data);
        void Cancel(TftpErrorPacket reason);
    }

    public class TftpTransferProgress
    {
        public long TransferredBytes { get; private set; }

        public TftpTransferProgress(long TransferredBytes)
        {
            this.TransferredBytes = TransferredBytes;
        }
    }

    public class TftpTransferError
    {
        private string m_Text;

        public TftpTransferError(string Text)
        {
            m_Text = Text;
        }

        public override string ToString()
        {
            return m_Text;
        }
    }

    public class TftpErrorPacket
    {
        public static readonly TftpErrorPacket IllegalOperation = new TftpErrorPacket(4, "Illegal TFTP operation");

        public ushort ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        public TftpErrorPacket(ushort ErrorCode, string ErrorMessage)
        {
            this.ErrorCode = ErrorCode;
            this.ErrorMessage = ErrorMessage;
        }
    }

    /// <summary>
    /// Sends the stream on a background thread: WRQ, then 512-byte DATA blocks, each resent until
    /// its ACK arrives from the port the server answered from. A block under 512 bytes ends it.
    /// </summary>
    class TftpWriteTransfer : ITftpTransfer
    {
        const int BlockSize = 512;
        const int OpWrite = 2, OpData = 3, OpAck = 4, OpError = 5;

        private IPEndPoint m_Server;
        private IPEndPoint m_Remote;
        private string m_Filename;
        private UdpClient m_Socket;
        private volatile bool m_Stopped;

        public event Action<ITftpTransfer, TftpTransferProgress> OnProgress;
        public event Action<ITftpTransfer> OnFinished;
        public event Action<ITftpTransfer, TftpTransferError> OnError;

        public TimeSpan RetryTimeout { get; set; }
        public int RetryCount { get; set; }

        public TftpWriteTransfer(IPEndPoint Server, string Filename)
        {
            m_Server = Server;
            m_Remote = Server;
            m_Filename = Filename;
            m_Socket = new UdpClient(0, Server.AddressFamily);
        }

        public void Start(Stream data)
        {
            Thread thread = new Thread(() => Run(data));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Tells the server why and stops. Does nothing once the transfer has ended.
        /// </summary>
        public void Cancel(TftpErrorPacket reason)
        {
            if (m_Stopped)
                return;
            m_Stopped = true;
            try
            {
                byte[] message = Encoding.ASCII.GetBytes(reason.ErrorMessage + "\0");
                byte[] packet = Packet(OpError, reason.ErrorCode, message, message.Length);
                m_Socket.Send(packet, packet.Length, m_Remote);
            }
            finally
            {
                m_Socket.Close();
            }
        }

        private void Run(Stream data)
        {
            try
            {
                using (data)
                {
                    byte[] request = Encoding.ASCII.GetBytes(m_Filename + "\0octet\0");
                    byte[] packet = Packet(OpWrite, -1, request, request.Length);
                    byte[] buffer = new byte[BlockSize];
                    ushort block = 0;
                    long transferred = 0;
                    while (SendAndAwaitAck(packet, block))
                    {
                        if (packet[1] == OpData)
                        {
                            transferred += packet.Length - 4;
                            if (OnProgress != null)
                                OnProgress(this, new TftpTransferProgress(transferred));
                            if (packet.Length - 4 < BlockSize)
                            {
                                m_Stopped = true;
                                m_Socket.Close();
                                if (OnFinished != null)
                                    OnFinished(this);
                                return;
                            }
                        }
                        int count = 0, read;
                        while (count < BlockSize && (read = data.Read(buffer, count, BlockSize - count)) > 0)
                            count += read;
                        block++;
                        packet = Packet(OpData, block, buffer, count);
                    }
                }
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
        }

        /// <summary>
        /// Returns false when the transfer failed or was cancelled while waiting.
        /// </summary>
        private bool SendAndAwaitAck(byte[] packet, ushort block)
        {
            for (int attempt = 0; attempt <= RetryCount; attempt++)
            {
                m_Socket.Send(packet, packet.Length, m_Remote);
                DateTime deadline = DateTime.UtcNow + RetryTimeout;
                TimeSpan left;
                while ((left = deadline - DateTime.UtcNow) > TimeSpan.Zero)
                {
                    if (!m_Socket.Client.Poll((int)(left.TotalMilliseconds * 1000), SelectMode.SelectRead))
                        break;
                    IPEndPoint from = null;
                    byte[] reply = m_Socket.Receive(ref from);
                    // The server answers the request from a port of its own, which then carries
                    // the rest of the transfer.
                    if (!from.Address.Equals(m_Server.Address) || reply.Length < 4)
                        continue;
                    if (block == 0 && m_Remote == m_Server)
                        m_Remote = from;
                    else if (!from.Equals(m_Remote))
                        continue;

                    int opcode = reply[0] << 8 | reply[1];
                    int number = reply[2] << 8 | reply[3];
                    if (opcode == OpError)
                    {
                        Fail(String.Format("Error {0}: {1}", number, Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0')));
                        return false;
                    }
                    if (opcode == OpAck && number == block)
                        return true;
                }
                if (m_Stopped)
                    return false;
            }
            Fail(String.Format("Timeout: no answer after {0} retries.", RetryCount));
            return false;
        }

        /// <summary>
        /// Raises OnError once, unless the transfer has already ended or been cancelled.
        /// </summary>
        private void Fail(string text)
        {
            if (m_Stopped)
                return;
            m_Stopped = true;
            m_Socket.Close();
            if (OnError != null)
                OnError(this, new TftpTransferError(text));
        }

        /// <summary>
        /// Opcode, then the block number or error code unless number is -1, then count bytes of body.
        /// </summary>
        private static byte[] Packet(int opcode, int number, byte[] body, int count)
        {
            int head = number < 0 ? 2 : 4;
            byte[] packet = new byte[head + count];
            packet[0] = (byte)(opcode >> 8);
            packet[1] = (byte)opcode;
            if (number >= 0)
            {
                packet[2] = (byte)(number >> 8);
                packet[3] = (byte)number;
            }
            Array.Copy(body, 0, packet, head, count);
            return packet;
        }
    }
}
