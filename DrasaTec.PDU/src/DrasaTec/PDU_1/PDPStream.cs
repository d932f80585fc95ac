/*
 * Runs a small connection-oriented protocol over UDP and exposes it as a Stream: every datagram
 * carries a four-byte header of version, segment type and a big-endian 16-bit segment number,
 * followed for DATA by the message bytes. Open sends SYN to the configured host and port and
 * resends it on a timer until an ACK arrives, while Accept binds to the configured local address
 * and answers the first SYN with an ACK. Both block on a reset event until the receive callback or
 * a timer opens or closes the connection, then rethrow any stored error. One UDP receive is
 * outstanding at a time: ReceiveCallback hands each datagram to ProcessSegment, which drives the
 * state machine, and a datagram holding data pauses receiving until Read has drained it. While
 * open, a ping timer sends PING after each quiet spell and closes the connection when answers
 * stop, and state, buffer and send counter are shared across caller, receive and timer threads
 * under one lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mirotix.Platform;

namespace DrasaTec.PDU_1
{
    internal class PDPStream : Stream
    {
        #region Private types

        /// <summary>
        /// Each value is written as header byte 1 by SendSegment and read back by a cast in
        /// ProcessSegment.
        /// </summary>
        enum SegmentType : byte
        {                       //# Payload format (in bytes)
            SYN = 1,            //1-P_VER, 2-P_TYPE {1}, 3-4 SEGMENT NUMBER
            ACK = 2,            //1-P_VER, 2-P_TYPE {2}, 3-4 SEGMENT NUMBER
            RST = 3,            //1-P_VER, 2-P_TYPE {3}, 3-4 SEGMENT NUMBER
            DATA = 4,           //1-P_VER, 2-P_TYPE {4}, 3-4 SEGMENT NUMBER, 5-(Msg length+4) MESSAGE
            PING = 5            //1-P_VER, 2-P_TYPE {5}, 3-4 SEGMENT NUMBER
        }

        /// <summary>
        /// LISTEN is set by Accept, SYN_SENT by Open, OPEN once the handshake completes, and CLOSED
        /// at construction and by CloseConnection; Read, Write and both timers act only in
        /// particular states.
        /// </summary>
        enum ProtocolState
        {
            LISTEN,
            SYN_SENT = 1,
            OPEN,
            CLOSED
        }

        #endregion Private types


        #region Private constants

        /// <summary>
        /// Written as byte 0 of every segment; a received segment with any other value is dropped
        /// unread.
        /// </summary>
        private const byte PROTOCOL_VERSION = 1;

        /// <summary>
        /// With the retry limit, Open gives up after 10 SYNs, the first plus 9 resends one per 500
        /// ms, so about 5 s without an ACK; an open connection likewise closes after about 5 s with
        /// no DATA, ACK or PING from the peer.
        /// </summary>
        private const int RETRANSMISSION_TIMEOUT_ms = 500;              // 500 ms
        private const int MAX_RETRANSMISSION_COUNT = 9;

        #endregion Private constants


        #region Private data members

        private ConnectionParameters m_connectionParameters;
        private Logger m_logger;

        private ProtocolState m_protocolState;

        /// <summary>
        /// Number stamped on the next outgoing segment of any type; it goes up by one per send and
        /// wraps from 65535 to 0.
        /// </summary>
        private ushort m_txSegNumber;
        /// <summary>
        /// Last accepted number from the peer, set by the handshake SYN or ACK and moved forward by
        /// NextSegNumber for DATA and PING only.
        /// </summary>
        private ushort m_rxSegNumber;

        private UdpClient m_udpClient;
        /// <summary>
        /// Peer address; in OPEN, segments from any other endpoint are answered with RST, while in
        /// LISTEN the first SYN sets it.
        /// </summary>
        private IPEndPoint m_remoteEndPoint;
        private AsyncCallback m_receiveCallback;

        // Read buffer
        private byte[] m_buffer = new byte[0];  // Read buffer
        /// <summary>
        /// Index of the next unread byte of the whole last datagram, header included; it is 4 after
        /// DATA, and ProcessSegment sets it to the length for every other segment so nothing is
        /// left to read.
        /// </summary>
        private int m_readPos;                  // Read position in read buffer

        // Open/close/read synchronisation
        private ManualResetEvent m_openCloseResetEvent;

        // SYN retransmission
        private Timer m_synRetransmissionTimer;
        /// <summary>
        /// SYNs resent since Open; only Open resets it.
        /// </summary>
        private int m_synRetransmissionCount;
        
        // PING
        private Timer m_pingRetransmissionTimer;
        /// <summary>
        /// Pings sent without an answer; reset when the connection opens and whenever DATA, ACK or
        /// PING arrives from the peer.
        /// </summary>
        private int m_pingRetransmissionCount;

        // Open/close errors
        private Exception m_exception;

        /// <summary>
        /// Counts BeginReceive calls and is used only in log lines to pair them with EndReceive.
        /// </summary>
        private int rxNumber;

        /// <summary>
        /// Guards protocol state, the read buffer and the send counter; Monitor locks are
        /// reentrant, so ProcessSegment can call SendSegment and CloseConnection while holding it.
        /// </summary>
        private object m_lock = new object();

        #endregion Private data members

        /// <summary>
        /// Leaves the stream CLOSED with both timers stopped; nothing is bound or sent until Accept
        /// or Open.
        /// </summary>
        public PDPStream(ConnectionParameters connectionParameters, Logger logger)
        {
            Log("Ctor()");

            m_connectionParameters = connectionParameters;
            m_logger = logger;
            
            m_protocolState = ProtocolState.CLOSED;
            Log("State = {0}", m_protocolState);

            // Placeholder; Open replaces it and Accept clears it until a SYN arrives.
            m_remoteEndPoint = new IPEndPoint(IPAddress.None, 0);
            m_receiveCallback = new AsyncCallback(ReceiveCallback);

            m_openCloseResetEvent = new ManualResetEvent(false);

            // Created stopped; Change later arms each as a one-shot with the 500 ms timeout and
            // Timeout.Infinite as period.
            m_synRetransmissionTimer = new Timer(OnSynRetransmissionTimeout);
            m_pingRetransmissionTimer = new Timer(OnPingRetransmissionTimeout);
        }

        #region Stream overriden methods

        public override void Accept()
        {
            Log("Accept()");

            try
            {
                // Here Host and Port name the local address to bind, whereas Open reads them as
                // the peer's address.
                IPAddress localIPAddress = m_connectionParameters.GetIPAddress("Host", false, null);
                int localPort = m_connectionParameters.GetInt32("Port", false, 0);

                m_udpClient = new UdpClient(new IPEndPoint(localIPAddress, localPort));
                // Cleared so that the first SYN from any sender sets the peer.
                m_remoteEndPoint = null;

                m_protocolState = ProtocolState.LISTEN;
                Log("State = {0}", m_protocolState);

                m_exception = null;
                // Reset before the receive starts, so a Set from a quick SYN cannot be wiped out
                // afterwards.
                m_openCloseResetEvent.Reset();

                Log("BeginReceive {0}", ++rxNumber);
                m_udpClient.BeginReceive(m_receiveCallback, null);
            }
            catch (Exception exc)
            {
                // A failure to bind or to start receiving closes the client and goes straight to
                // the caller without waiting.
                Log("Accept Exception: {0}", exc);
                m_protocolState = ProtocolState.CLOSED;
                Log("State = {0}", m_protocolState);
                
                if (m_udpClient != null)
                    m_udpClient.Close();

                throw;
            }

            // Blocks until ProcessSegment opens the connection or CloseConnection sets the event;
            // Accept has no timer, so with no SYN and no error this waits without limit.
            m_openCloseResetEvent.WaitOne();

            // Set only when the receive failed while listening; a Close during LISTEN without
            // error returns normally with IsOpen false.
            if (m_exception != null)
                throw m_exception;
        }

        public override void Open()
        {
            Log("Open()");

            try
            {
                IPAddress remoteIPAddress = m_connectionParameters.GetIPAddress("Host", false, null);
                int remotePort = m_connectionParameters.GetInt32("Port", false, 0);

                // Left unbound; the first Send gives it a local port, on which the later
                // BeginReceive then listens.
                m_udpClient = new UdpClient();
                m_remoteEndPoint = new IPEndPoint(remoteIPAddress, remotePort);
                Log("Remote end point = {0}", m_remoteEndPoint);

                m_synRetransmissionCount = 0;
                // The SYN goes out while the state is still CLOSED, so its log line shows CLOSED;
                // the first resend comes 500 ms later.
                SendSegment(SegmentType.SYN, m_remoteEndPoint);
                m_synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
               
                m_protocolState = ProtocolState.SYN_SENT;
                Log("State = {0}", m_protocolState);

                m_exception = null;
                // Reset before BeginReceive, as in Accept.
                m_openCloseResetEvent.Reset();

                Log("BeginReceive {0}", ++rxNumber);
                m_udpClient.BeginReceive(m_receiveCallback, null);
            }
            catch (Exception exc)
            {
                Log("Open Exception: {0}", exc);
                // Stops the resend timer already armed above before the error goes to the caller.
                m_synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                m_protocolState = ProtocolState.CLOSED;
                Log("State = {0}", m_protocolState);

                if (m_udpClient != null)
                    m_udpClient.Close();

                throw;
            }

            // Returns once an ACK from the peer opens the connection, or after an RST, the retry
            // limit, a receive error or Close ends it; the first three rethrow the stored
            // exception.
            m_openCloseResetEvent.WaitOne();

            if (m_exception != null)
                throw m_exception;
        }

        public override bool IsOpen()
        {
            return m_protocolState == ProtocolState.OPEN;
        }

        public override void Close()
        {
            // The peer gets an RST only if a handshake was started or completed; from LISTEN or
            // CLOSED the close is silent.
            if (m_protocolState == ProtocolState.SYN_SENT || m_protocolState == ProtocolState.OPEN)
                SendSegment(SegmentType.RST, m_remoteEndPoint);

            CloseConnection();
        }

        private void CloseConnection()
        {
            // The check and the change of state are one step under the lock, so a timer and the
            // receive callback that close at once raise OnClosed only once.
            lock (m_lock)
            {
                if (m_protocolState != ProtocolState.CLOSED)
                {
                    m_synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    m_pingRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    m_protocolState = ProtocolState.CLOSED;
					Log("State = {0}", m_protocolState);

					try
					{
						// Closing the client completes the outstanding BeginReceive with an error,
						// and the callback's CloseConnection then does nothing because the state
						// is already CLOSED.
						m_udpClient.Close();
					}
					catch
					{
					}

					// Wakes an Open or Accept still waiting; m_exception, if set beforehand, tells
					// it why.
					m_openCloseResetEvent.Set();
					// Raised while m_lock is still held.
					OnClosed(EventArgs.Empty);
				}
            }
		}

        /// <summary>
        /// Copies at most count bytes of the current datagram from m_readPos and returns how many,
        /// 0 when closed or nothing is pending; it never waits. Example: a 14-byte DATA datagram
        /// leaves 10 bytes from position 4, so Read with count 6 returns 6 and a second Read
        /// returns the last 4.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (IsOpen())
            {
                lock(m_lock)
                {
                    count = Math.Min(count, m_buffer.Length - m_readPos);

                    if (count > 0)
                    {
                        Array.Copy(m_buffer, m_readPos, buffer, offset, count);

                        m_readPos += count;

                        // Only after the datagram is fully read does the next receive start, so a
                        // new datagram cannot replace unread bytes; failing to start it closes the
                        // connection.
                        if (m_readPos == m_buffer.Length)
                        {
                            try
                            {
                                Log("BeginReceive {0}", ++rxNumber);
                                m_udpClient.BeginReceive(m_receiveCallback, null);
                            }
                            catch (Exception exc)
                            {
                                Log("Read Exception: {0}", exc);
                                CloseConnection();
                            }
                        }
                    }

                    return count;
                }
            }
            else
                return 0;
        }

        /// <summary>
        /// Each call becomes one DATA datagram; when not open the bytes are dropped without error.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (IsOpen())
                SendSegment(SegmentType.DATA, m_remoteEndPoint, buffer, offset, count);
        }

        private void SendSegment(SegmentType segmentType, IPEndPoint endPoint)
        {
            SendSegment(segmentType, endPoint, null, 0, 0);
        }

        /// <summary>
        /// Builds a 4-byte header plus count payload bytes and sends it to endPoint; a failed send
        /// is only logged and the number still advances.
        /// </summary>
        private void SendSegment(SegmentType segmentType, IPEndPoint endPoint, byte[] buffer, int offset, int count)
        {
            lock (m_lock)
            {
                if (segmentType == SegmentType.SYN || segmentType == SegmentType.ACK || segmentType == SegmentType.RST)
                    Log("Sent {0} ({1}), State = {2}", segmentType, m_txSegNumber, m_protocolState);

                // Example: a 3-byte write with m_txSegNumber 0x0102 sends 7 bytes: 1, 4, 0x01,
                // 0x02 and the three payload bytes.
                byte[] sendBuffer = new byte[4 + count];

                sendBuffer[0] = PROTOCOL_VERSION;
                sendBuffer[1] = (byte)segmentType;
                sendBuffer[2] = (byte)(m_txSegNumber >> 8);
                sendBuffer[3] = (byte)(m_txSegNumber);

                if (count > 0)
                    Array.Copy(buffer, offset, sendBuffer, 4, count);

                try
                {
                    m_udpClient.Send(sendBuffer, 4 + count, endPoint);
                }
                catch (Exception exc)
                {
                    Log("SendSegment Exception: {0}", exc);
                }

                if (m_txSegNumber == ushort.MaxValue)
                    m_txSegNumber = 0;
                else
                    ++m_txSegNumber;
            }
        }

        /// <summary>
        /// Parses each completed datagram under the lock, then either raises OnDataReceived and
        /// leaves the next receive to Read, or starts another receive at once.
        /// </summary>
        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            bool dataReceived = false;

            lock (m_lock)
            {
                try
                {
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.None, 0);
                    // Replaces m_buffer outright; Read restarts receiving only after draining it,
                    // so no unread data is overwritten here.
                    m_buffer = m_udpClient.EndReceive(asyncResult, ref endPoint);
                    Log("EndReceive {0}, m_buffer.Length = {1}", rxNumber, m_buffer.Length);

					dataReceived = ProcessSegment(endPoint);
				}
				catch (Exception exc)
				{
					Log("ReceiveCallback {0} Exception: {1}", rxNumber, exc);
                    // An Open or Accept still waiting rethrows the error.
                    if (m_protocolState == ProtocolState.SYN_SENT || m_protocolState == ProtocolState.LISTEN)
                        m_exception = exc;
                    CloseConnection();

					return;
				}
			}
			
			// Raised after the lock is released; receiving stays paused until Read drains the
			// buffer.
			if (dataReceived)
				OnDataReceived(EventArgs.Empty);
			else
			{
				try
				{
                    Log("BeginReceive {0}", ++rxNumber);
                    m_udpClient.BeginReceive(m_receiveCallback, null);
				}
				catch (Exception exc)
				{
					Log("ReceiveCallback {0} Exception: {1}", rxNumber, exc);
                    if (m_protocolState == ProtocolState.SYN_SENT || m_protocolState == ProtocolState.LISTEN)
                        m_exception = exc;
                    CloseConnection();
				}
			}
		}

        /// <summary>
        /// Applies one received datagram to the state machine and returns true only for an in-order
        /// DATA segment from the peer with at least one payload byte, leaving m_readPos at 4;
        /// datagrams shorter than the header are logged and dropped.
        /// </summary>
        private bool ProcessSegment(IPEndPoint endPoint)
        {
            if (m_buffer.Length >= 4)
            {
                byte version = m_buffer[0];

                if (version != PROTOCOL_VERSION)
                {
                    Log("Unknow protocol version ({0}) recieved", m_buffer[0]);
                    m_readPos = m_buffer.Length;
                    return false;
                }

                SegmentType segType;

                try
                {
                    segType = (SegmentType)m_buffer[1];
                }
                catch (InvalidCastException)
                {
                    Log("Unknow seg type ({0}) recieved", m_buffer[1]);
                    m_readPos = m_buffer.Length;
                    return false;
                }

                // Big-endian: bytes 0x12 and 0x34 give 0x1234.
                ushort segNumber = (ushort)((m_buffer[2] << 8) | m_buffer[3]);

                Log("Received {0} ({1}), State = {2}", segType, segNumber, m_protocolState);

                switch (m_protocolState)
                {
                    case ProtocolState.LISTEN:
                        switch (segType)
                        {
                            // The first SYN from any endpoint wins; its number becomes the base
                            // for NextSegNumber and the ping timer starts watching the new peer.
                            case SegmentType.SYN:
                                m_remoteEndPoint = endPoint;
                                Log("Remote end point = {0}", m_remoteEndPoint);

                                m_rxSegNumber = segNumber;

                                SendSegment(SegmentType.ACK, endPoint);
                                m_protocolState = ProtocolState.OPEN;
                                Log("State = {0}", m_protocolState);
                                // Releases the waiting Accept.
                                m_openCloseResetEvent.Set();

                                m_pingRetransmissionCount = 0;
                                m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                break;

                            // No state answers an RST with an RST, which keeps two ends from
                            // replying to each other's RSTs without end.
                            case SegmentType.RST:
                                break;

                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;

                    case ProtocolState.SYN_SENT:
                        switch (segType)
                        {
                            case SegmentType.RST:
                                // An RST from any endpoint refuses the connection; the error is
                                // stored before closing so Open, woken by CloseConnection, throws
                                // it.
                                m_exception = new ConnectionException("Connection refused.");
                                Log("Connection refused");
                                CloseConnection();
                                break;

                            case SegmentType.ACK:
                                // Only the peer's ACK completes the handshake; its number becomes
                                // the base for NextSegNumber.
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    m_synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    m_rxSegNumber = segNumber;
                                    m_protocolState = ProtocolState.OPEN;
                                    Log("State = {0}", m_protocolState);
                                    m_openCloseResetEvent.Set();

                                    m_pingRetransmissionCount = 0;
                                    m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                }
                                else
                                    SendSegment(SegmentType.RST, endPoint);
                                break;

                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;

                    case ProtocolState.OPEN:
                        switch (segType)
                        {
                            case SegmentType.RST:
                                // An RST from another endpoint is ignored.
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    Log("Connection closed by remote host");
                                    CloseConnection();
                                }
                                break;

                            case SegmentType.SYN:
                                // A SYN from the peer is answered with ACK again and the state
                                // stays OPEN.
                                if (endPoint.Equals(m_remoteEndPoint))
                                    SendSegment(SegmentType.ACK, endPoint);
                                else
                                    SendSegment(SegmentType.RST, endPoint);
                                break;

                            // The peer's ACK to a PING resets the ping count; its number is not
                            // checked and does not move m_rxSegNumber.
                            case SegmentType.ACK:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    Log("Ack received");
                                    m_pingRetransmissionCount = 0;
                                    m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                }
                                else
                                    SendSegment(SegmentType.RST, endPoint);
                                break;

                            case SegmentType.DATA:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    // Duplicate or older DATA is dropped without resetting the
                                    // ping timer; DATA with only a header advances the number and
                                    // keeps the link alive but gives Read nothing.
                                    if (NextSegNumber(segNumber))
                                    {
                                        m_pingRetransmissionCount = 0;
                                        m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);

                                        if (m_buffer.Length > 4)
                                        {
                                            // Skips the header so Read returns only the message
                                            // bytes.
                                            m_readPos = 4;
                                            return true;
                                        }
                                    }
                                }
                                else
                                    SendSegment(SegmentType.RST, endPoint);
                                break;

                            // A PING must also carry a newer number; the ACK sent back is what the
                            // peer's ACK branch counts as an answer.
                            case SegmentType.PING:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    if (NextSegNumber(segNumber))
                                    {
                                        Log("Ping received");
                                        SendSegment(SegmentType.ACK, endPoint);

                                        m_pingRetransmissionCount = 0;
                                        m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                    }
                                }
                                else
                                    SendSegment(SegmentType.RST, endPoint);
                                break;

                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;

                    case ProtocolState.CLOSED:
                        switch (segType)
                        {
                            case SegmentType.RST:
                                // Ok do nothing
                                break;

                            // Any other type, including values outside SegmentType, gets an RST;
                            // the other states' default branches do the same.
                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }
            else
                Log("Too short packet received, length = {0}", m_buffer.Length);

            // A segment that does not return data is marked fully read, so Read returns 0 and
            // ReceiveCallback starts the next receive.
            m_readPos = m_buffer.Length;
            return false;
        }

        /// <summary>
        /// Accepts a number 1 to 32767 ahead of m_rxSegNumber, counting across the wrap from 65535
        /// to 0, and stores it; equal or older numbers are rejected. Examples: last 10, new 13 is
        /// accepted with a missing-packet log; last 65535, new 0 gives -65535, which as ushort is
        /// 1, accepted without log; last 10, new 5 is rejected.
        /// </summary>
        private bool NextSegNumber(ushort segNumber)
        {
            // The subtractions are done in int and do not wrap; the second clause catches a new
            // number that has wrapped past 0.
            if ((segNumber > m_rxSegNumber && segNumber - m_rxSegNumber <= Int16.MaxValue) ||
                ((m_rxSegNumber > segNumber && m_rxSegNumber - segNumber > Int16.MaxValue)))
            {
                // The peer numbers every segment it sends, including ACKs that do not move
                // m_rxSegNumber, so a step above 1 is logged but still accepted.
                if ((ushort)(segNumber - m_rxSegNumber) != 1)
                    Log("Missing packet(s), m_rxSegNumber = {0}, segNumber = {1}", m_rxSegNumber, segNumber);

                m_rxSegNumber = segNumber;
                return true;
            }
            else
            {
                Log("Dulicate or out-of-order packet, m_rxSegNumber = {0}, segNumber = {1}", m_rxSegNumber, segNumber);
                return false;
            }
        }

        #endregion Stream overriden methods

        #region Timer callbacks

        /// <summary>
        /// Resends SYN while still SYN_SENT; after 9 resends the next timeout stores a timeout
        /// error and closes, which wakes Open, and a callback firing after the state changed does
        /// nothing.
        /// </summary>
        private void OnSynRetransmissionTimeout(object state)
        {
            if (m_protocolState == ProtocolState.SYN_SENT)
            {
                if (m_synRetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    ++m_synRetransmissionCount;
                    SendSegment(SegmentType.SYN, m_remoteEndPoint);
                    m_synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                }
                else
                {
                    m_exception = new ConnectionException("Connection timed out.");
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// Each quiet timeout sends a PING and rearms; after 9 unanswered pings the next timeout
        /// calls Close, which sends RST before closing.
        /// </summary>
        private void OnPingRetransmissionTimeout(object state)
        {
            if (m_protocolState == ProtocolState.OPEN)
            {
                if (m_pingRetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    ++m_pingRetransmissionCount;
                    SendSegment(SegmentType.PING, m_remoteEndPoint);
                    Log("Ping {0} sent", m_pingRetransmissionCount);
                    m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                }
                else
                {
                    Log("Ping timeout, connection closing");
                    Close();
                }
            }
        }

        #endregion Timer callbacks

        /// <summary>
        /// Prefixes every message with PDP: and does nothing when no logger was given.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logger != null)
                m_logger.Log("PDP:" + format, args);
        }
    }
}
