/*
 * Frames and parses binary messages over a Link, and runs a version-info handshake when a
 * connection opens. A client calls Open, which blocks until the link's first message (an ASCII
 * version string) arrives or the link closes. A server calls Accept, which sends its own version
 * string. After the handshake, each incoming message becomes the current read buffer and
 * MessageReceived fires, so handlers pull fields out with ReadMessageBegin and the Read methods.
 * Outgoing messages are built in one fixed write buffer between WriteMessageBegin and
 * WriteMessageEnd, with integers packed most significant byte first.
 */
namespace DrasaTec.PDU_1
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;

    internal class Core
    {
        private Link m_link;
        private State m_state;
        /// <summary>
        /// Signalled by OnLinkClosed or by the first message in VERSION_INFO_WAIT; Open waits on
        /// it.
        /// </summary>
        private AutoResetEvent m_openResetEvent;
        /// <summary>
        /// A single 255-byte staging buffer shared by all writes; writing past its end makes the
        /// array index throw IndexOutOfRangeException.
        /// </summary>
        private byte[] m_write;
        private int m_writePos;
        /// <summary>
        /// The message being parsed, replaced by each message received while ESTABLISHED, so its
        /// fields must be read before the next message arrives.
        /// </summary>
        private byte[] m_read;
        private int m_readPos;
        /// <summary>
        /// Holds either the parsed VersionInfo or the Exception from parsing it, and Open tells the
        /// two apart with a type test; it stays null if the link closes before any version arrives.
        /// </summary>
        private object m_versionInfo;

        public Core(Link link)
        {
            m_link = link;
            m_link.Closed += OnLinkClosed;
            m_link.MessageReceived += OnLinkMessageReceived;

            m_state = State.CLOSED;
            m_openResetEvent = new AutoResetEvent(false);
            m_write = new byte[255];
            m_writePos = 0;
            m_read = null;
            m_readPos = 0;
            m_versionInfo = null;
        }

        /// <summary>
        /// Subscriptions pass straight to the link's own event rather than to an event of this
        /// object.
        /// </summary>
        public event EventHandler<ClosedEventArgs> Closed
        {
            add { m_link.Closed += value; }
            remove { m_link.Closed -= value; }
        }

        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Also sets the handshake event, so an Open blocked in WaitOne wakes when the link closes
        /// first; m_versionInfo then stays null and Open returns null.
        /// </summary>
        private void OnLinkClosed(object sender, ClosedEventArgs e)
        {
            m_state = State.CLOSED;
            m_openResetEvent.Set();
        }

        private void OnLinkMessageReceived(byte[] message)
        {
            switch (m_state)
            {
            // The first message after Open is the peer's version text. Only a successful parse
            // moves to ESTABLISHED; otherwise the state stays VERSION_INFO_WAIT and Open closes
            // the link and rethrows.
            case State.VERSION_INFO_WAIT:
                string versionString = null;
                try
                {
                    versionString = Encoding.ASCII.GetString(message);
                    // The received text gets a "2;" prefix before VersionInfo parses it; from a
                    // peer using Accept, that text is "name;version;software".
                    m_versionInfo = new VersionInfo( "2;" + versionString);
                    m_state = State.ESTABLISHED;
                }
                catch (Exception exception)
                {
                    // If GetString itself threw, versionString is still null and appears empty
                    // inside the quotes.
                    m_versionInfo = new Exception(string.Format("Invalid version info '{0}'.", versionString), exception);
                }
                m_openResetEvent.Set();
                break;
            // Every message after the handshake resets the read position to 0 and notifies
            // subscribers on the receiving thread; handlers then parse from m_read.
            case State.ESTABLISHED:
                m_read = message;
                m_readPos = 0;
                OnMessageReceived();
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// Server side of the handshake: sends "ProtocolName;ProtocolVersion;SoftwareVersion" as
        /// ASCII, the form that OnLinkMessageReceived parses on the other end. If the link is not
        /// open after Accept, nothing is sent and the state is unchanged.
        /// </summary>
        public void Accept( VersionInfo versionInfo )
        {
            m_link.Accept();
            if (m_link.IsOpen())
            {
                string versionString = string.Format("{0};{1};{2}", versionInfo.ProtocolName, versionInfo.ProtocolVersion, versionInfo.SoftwareVersion );
                // Established before the version goes out, so a request the client sends as soon
                // as it has the version is not dropped.
                m_state = State.ESTABLISHED;
                m_link.SendMessage(Encoding.ASCII.GetBytes(versionString));
            }
        }

        /// <summary>
        /// Blocks the calling thread with no timeout until a version message or a close arrives; if
        /// the link fails to open, the wait is skipped and null is returned.
        /// </summary>
        public VersionInfo Open()
        {
            m_state = State.VERSION_INFO_WAIT;
            m_versionInfo = null;
            // Drops the signal that an earlier close left, so the wait below is for this version
            // info.
            m_openResetEvent.Reset();

            m_link.Open();
            if (m_link.IsOpen())
            {
                m_openResetEvent.WaitOne();
            }

            // On a bad version string the link is closed before the parse error is thrown.
            if (m_versionInfo is Exception)
            {
                Close();
                throw m_versionInfo as Exception;
            }
            else
            {
                return m_versionInfo as VersionInfo;
            }
        }

        public bool IsOpen()
        {
            // True only once the handshake has succeeded and while the link still reports open.
            return m_link.IsOpen() && State.ESTABLISHED == m_state;
        }

        public void Close()
        {
            m_link.Close();
        }

        public void Terminate(string message)
        {
            m_link.Terminate(message);
        }

        /// <summary>
        /// Resetting the position discards any unsent bytes; the id is always byte 0 of the
        /// message.
        /// </summary>
        public void WriteMessageBegin(byte id)
        {
            m_writePos = 0;
            m_write[m_writePos++] = id;
        }

        /// <summary>
        /// Sends a copy of only the bytes written: WriteMessageBegin(5) then WriteUInt16(0x0102)
        /// sends {0x05, 0x01, 0x02}. The position is not reset here, so the next message must start
        /// with WriteMessageBegin.
        /// </summary>
        public void WriteMessageEnd()
        {
            byte[] message = new byte[m_writePos];
            Array.Copy(m_write, message, m_writePos);
            m_link.SendMessage(message);
        }

        public void WriteBool(bool b)
        {
            m_write[m_writePos++] = b ? (byte)1 : (byte)0;
        }

        public void WriteByte(byte b)
        {
            m_write[m_writePos++] = b;
        }

        public void WriteSByte(sbyte sb)
        {
            m_write[m_writePos++] = (byte)sb;
        }

        /// <summary>
        /// Big-endian: -2 is written as 0xFF, 0xFE.
        /// </summary>
        public void WriteInt16(short i16)
        {
            m_write[m_writePos++] = (byte)((i16 >> 8) & 0xff);
            m_write[m_writePos++] = (byte)(i16 & 0xff);
        }

        public void WriteUInt16(ushort ui16)
        {
            m_write[m_writePos++] = (byte)((ui16 >> 8) & 0xff);
            m_write[m_writePos++] = (byte)(ui16 & 0xff);
        }

        /// <summary>
        /// 0x01020304 is written as 0x01, 0x02, 0x03, 0x04.
        /// </summary>
        public void WriteInt32(int i32)
        {
            m_write[m_writePos++] = (byte)((i32 >> 24) & 0xff);
            m_write[m_writePos++] = (byte)((i32 >> 16) & 0xff);
            m_write[m_writePos++] = (byte)((i32 >> 8) & 0xff);
            m_write[m_writePos++] = (byte)(i32 & 0xff);
        }

        public void WriteUInt32(uint ui32)
        {
            m_write[m_writePos++] = (byte)((ui32 >> 24) & 0xff);
            m_write[m_writePos++] = (byte)((ui32 >> 16) & 0xff);
            m_write[m_writePos++] = (byte)((ui32 >> 8) & 0xff);
            m_write[m_writePos++] = (byte)(ui32 & 0xff);
        }

        public void WriteInt64(long i64)
        {
            m_write[m_writePos++] = (byte)((i64 >> 56) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 48) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 40) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 32) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 24) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 16) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 8) & 0xff);
            m_write[m_writePos++] = (byte)((i64 >> 0) & 0xff);
        }

        public void WriteUInt64(ulong ui64)
        {
            m_write[m_writePos++] = (byte)((ui64 >> 56) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 48) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 40) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 32) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 24) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 16) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 8) & 0xff);
            m_write[m_writePos++] = (byte)((ui64 >> 0) & 0xff);
        }

        /// <summary>
        /// Unlike the integer writers, this uses BitConverter's byte order, which follows the
        /// machine's endianness; ReadSingle uses the same converter, so the two match between
        /// machines of the same endianness.
        /// </summary>
        public void WriteSingle(float f)
        {
            byte[] bytes = BitConverter.GetBytes(f);
            m_write[m_writePos++] = bytes[0];
            m_write[m_writePos++] = bytes[1];
            m_write[m_writePos++] = bytes[2];
            m_write[m_writePos++] = bytes[3];
        }

        public void WriteDouble(double d)
        {
            byte[] bytes = BitConverter.GetBytes(d);
            m_write[m_writePos++] = bytes[0];
            m_write[m_writePos++] = bytes[1];
            m_write[m_writePos++] = bytes[2];
            m_write[m_writePos++] = bytes[3];
            m_write[m_writePos++] = bytes[4];
            m_write[m_writePos++] = bytes[5];
            m_write[m_writePos++] = bytes[6];
            m_write[m_writePos++] = bytes[7];
        }

        /// <summary>
        /// Returns the id byte written by WriteMessageBegin; call it first, since all reads share
        /// one position.
        /// </summary>
        public byte ReadMessageBegin()
        {
            return m_read[m_readPos++];
        }

        /// <summary>
        /// Consumes nothing; unread bytes are harmless because the next message resets the
        /// position.
        /// </summary>
        public void ReadMessageEnd()
        {
        }

        public bool ReadBool()
        {
            return 0 != m_read[m_readPos++];
        }

        public byte ReadByte()
        {
            return m_read[m_readPos++];
        }

        public sbyte ReadSByte()
        {
            return (sbyte)m_read[m_readPos++];
        }

        /// <summary>
        /// C# evaluates operands left to right, so the first byte is the high one: 0xFF, 0xFE gives
        /// 0xFFFE, which the cast to short turns into -2.
        /// </summary>
        public short ReadInt16()
        {
            return (short)(m_read[m_readPos++] << 8 | m_read[m_readPos++]);
        }

        public ushort ReadUInt16()
        {
            return (ushort)(m_read[m_readPos++] << 8 | m_read[m_readPos++]);
        }

        /// <summary>
        /// Shifting the first byte by 24 reaches the sign bit, so 0x80, 0, 0, 0 reads as
        /// int.MinValue without a cast.
        /// </summary>
        public int ReadInt32()
        {
            return m_read[m_readPos++] << 24 | m_read[m_readPos++] << 16 | m_read[m_readPos++] << 8 | m_read[m_readPos++];
        }

        public uint ReadUInt32()
        {
            return (uint)(m_read[m_readPos++] << 24 | m_read[m_readPos++] << 16 | m_read[m_readPos++] << 8 | m_read[m_readPos++]);
        }

        /// <summary>
        /// Each byte is widened to ulong before shifting, because an int shift count is masked to
        /// five bits and would wrap at 32 and above.
        /// </summary>
        public long ReadInt64()
        {
            return (long)((ulong)m_read[m_readPos++] << 56 | (ulong)m_read[m_readPos++] << 48 | (ulong)m_read[m_readPos++] << 40 | (ulong)m_read[m_readPos++] << 32 | (ulong)m_read[m_readPos++] << 24 | (ulong)m_read[m_readPos++] << 16 | (ulong)m_read[m_readPos++] << 8 | (ulong)m_read[m_readPos++] << 0);
        }

        public ulong ReadUInt64()
        {
            return ((ulong)m_read[m_readPos++] << 56 | (ulong)m_read[m_readPos++] << 48 | (ulong)m_read[m_readPos++] << 40 | (ulong)m_read[m_readPos++] << 32 | (ulong)m_read[m_readPos++] << 24 | (ulong)m_read[m_readPos++] << 16 | (ulong)m_read[m_readPos++] << 8 | (ulong)m_read[m_readPos++] << 0);
        }

        /// <summary>
        /// Reads four bytes at the current position in BitConverter's order, matching WriteSingle.
        /// </summary>
        public float ReadSingle()
        {
            float v = BitConverter.ToSingle(m_read, m_readPos);
            m_readPos += 4;
            return v;
        }

        public double ReadDouble()
        {
            double v = BitConverter.ToDouble(m_read, m_readPos);
            m_readPos += 8;
            return v;
        }

        /// <summary>
        /// Calls to it are dropped unless DEBUG is defined; on failure it reports the bytes written
        /// so far in hex.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        private void VerifyWriteLength(int count)
        {
            if (m_writePos + count > m_write.Length)
            {
                throw new IndexOutOfRangeException(string.Format("Write exceeded packet size. Write buffer data = {0}, length = {1}, position = {2}, count = {3}", BitConverter.ToString(m_write, 0, m_writePos), m_write.Length, m_writePos, count));
            }
        }

        /// <summary>
        /// The read-side counterpart; it dumps the whole received message in hex.
        /// </summary>
        [DebuggerStepThrough]
        [Conditional("DEBUG")]
        private void VerifyReadLength(int count)
        {
            if (m_readPos + count > m_read.Length)
            {
                throw new IndexOutOfRangeException(string.Format("Read exceeded packet size. Read buffer data = {0}, length = {1}, position = {2}, count = {3}", BitConverter.ToString(m_read), m_read.Length, m_readPos, count));
            }
        }

        /// <summary>
        /// Copying the delegate to a local first means a handler removed on another thread between
        /// the null test and the call cannot cause a NullReferenceException.
        /// </summary>
        private void OnMessageReceived()
        {
            MessageReceivedEventHandler messageReceived = MessageReceived;
            if (null != messageReceived)
            {
                messageReceived();
            }
        }

        /// <summary>
        /// Open moves to VERSION_INFO_WAIT, a valid version message moves to ESTABLISHED, and a
        /// link close moves to CLOSED; Accept goes straight to ESTABLISHED.
        /// </summary>
        private enum State
        {
            VERSION_INFO_WAIT,

            ESTABLISHED,

            CLOSED,
        }
        /// <summary>
        /// Carries no message; handlers read the current message through the Read methods.
        /// </summary>
        internal delegate void MessageReceivedEventHandler();

    }
}
