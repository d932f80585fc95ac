/*
 * Runs a reliable, connection-oriented link over a byte Stream. Each frame is a SYNCH byte, a
 * four-byte header (flags, a length or a single data byte, and a header checksum), and optional
 * data followed by a 16-bit checksum, all byte-stuffed on the wire. It uses one-bit alternating
 * sequence and ack numbers, stop-and-wait retransmission with an adaptive timeout, and a TCP-style
 * open/close state machine. Caller methods (Open, Accept, SendMessage, Close) only set fields
 * under _Lock and signal _MainResetEvent. The dedicated link thread in Main does the actual
 * sending, parses incoming bytes and dispatches complete frames through ProcessPacket by state.
 * Open and Accept block on _OpenCloseResetEvent until the handshake finishes or the link closes,
 * and Close waits there for the closing handshake before joining the thread.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using Mirotix.Platform;

namespace DrasaTec.PDU_1
{
	internal class Link
	{
		/// <summary>
		/// Probe byte written by Open before framing starts; a peer in LISTEN answers each one with
		/// its core version byte (see ProcessRx). GetDrasatecVersion sends up to 10 probes and
		/// stops after 3 equal answers.
		/// </summary>
		private const byte PRE_CONNECT = 0xA5;
		private const int PRE_CONNECT_RETRIES = 10;
		private const int PRE_CONNECT_MATCHES = 3;
		/// <summary>
		/// SYNCH opens every frame. Inside a frame, SYNCH and ESCAPE bytes are sent as ESCAPE
		/// followed by the byte XOR ESCAPE_MASK, so 0x7E goes out as 0x7D 0x5E.
		/// </summary>
		private const byte SYNCH = 0x7E;
		private const byte ESCAPE = 0x7D;
		private const byte ESCAPE_MASK = 0x20;
		/// <summary>
		/// One-byte payload that Main sends after 250 ms of idle connected time; it travels as an
		/// SO packet and the peer acks it in CheckAck.
		/// </summary>
		private const byte PING = 0x07;
		/// <summary>
		/// After this many resends of one packet, the next expiry aborts the connection.
		/// </summary>
		private const int MAX_RETRANSMISSION_COUNT = 9;
		/// <summary>
		/// SRTT and RTO update rules used by CheckAck; the RTO is kept within 50..1000 ms.
		/// </summary>
		private const double SRTT_SMOOTHING_FACTOR = 0.85;
		private const double RTO_DELAY_VARIANCE_FACTOR = 1.65;
		private const int RTO_LOWER_BOUND = 50;
		private const int RTO_UPPER_BOUND = 1000;

		/// <summary>
		/// Its CoreVersion byte is what this side sends back to a probing peer and what Open
		/// requires the peer to report.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;PDU;1;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

		/// <summary>
		/// ProcessPacket picks its handling of each received frame by this state.
		/// </summary>
		private enum ProtocolState
		{
			LISTEN,
			SYN_SENT,
			SYN_RECEIVED,
			ESTABLISHED,
			FIN_WAIT,
			LAST_ACK,
			CLOSING,
			TIME_WAIT,
			CLOSED,
		}

		/// <summary>
		/// Bits of header byte 1. SO means a one-byte payload carried in header byte 2 instead of a
		/// length. SN and AN are the one-bit sequence and acknowledgement numbers.
		/// </summary>
		[Flags]
		private enum Flags : byte
		{
			NONE = 0,
			SO = 1,
			EOR = 2,
			AN = 4,	// Received Segment's SN 
			SN = 8,	// Segment Number
			RST = 16,
			FIN = 32,
			ACK = 64,
			SYN = 128
		}

		/// <summary>
		/// Receive parser stage: hunting for SYNCH, collecting the 4 header bytes, then collecting
		/// data plus 2 checksum bytes.
		/// </summary>
		private enum RxState
		{
			DetectSynch,
			ReceiveHeader,
			ReceiveData
		}

		#region Data Members

		private Stream _Stream;

		private Logger _Logger;

		private ProtocolState _ProtocolState;
		private RxState _RxState;
		/// <summary>
		/// Set when the connection reaches ESTABLISHED or when CloseConnection runs; Open, Accept
		/// and Close block on it.
		/// </summary>
		private AutoResetEvent _OpenCloseResetEvent;
		/// <summary>
		/// True for Open(), false for Accept(); decides whether a reset during SYN_RECEIVED closes
		/// the link or returns it to LISTEN.
		/// </summary>
		private bool _ActiveOpen;

		/// <summary>
		/// Ends Main's loop and makes CloseConnection act once per opening.
		/// </summary>
		private bool _Stop;
		private Thread _MainThread;
		/// <summary>
		/// Wakes the link thread. It is set on incoming data, a queued message, a FIN request or
		/// close, and by Main itself when more work remains.
		/// </summary>
		private AutoResetEvent _MainResetEvent;

		/// <summary>
		/// Serializes link state between caller threads, the link thread and the wait timer
		/// callback.
		/// </summary>
		private object _Lock;

		/// <summary>
		/// TickCount when the last synchronized packet was sent or resent; together with
		/// _RetransmissionTimeout it gives the resend deadline.
		/// </summary>
		private int _RetransmissionTimer;
		private bool _RetransmissionTimerEnabled;
		private int _RetransmissionCount;
		/// <summary>
		/// True when no synchronized packet is waiting for an ack. SendPacket clears it when one
		/// goes out, and an ack or reaching ESTABLISHED sets it again, so at most one packet is
		/// unacknowledged.
		/// </summary>
		private bool _ReadyToSendData;
		/// <summary>
		/// A bare ACK is owed to the peer; it is cleared whenever any packet carrying ACK is sent.
		/// </summary>
		private bool _ReadyToSendAck;
		/// <summary>
		/// Requested by Close; ProcessTx sends the FIN only once _ReadyToSendData allows it.
		/// </summary>
		private bool _ReadyToSendFin;
		/// <summary>
		/// Passed negated to Closed handlers, so they can tell a locally requested close from any
		/// other.
		/// </summary>
		private bool _UserClose;
		/// <summary>
		/// One-shot timer armed for 2 × RTO in TIME_WAIT; OnWaitTimeout then closes the connection.
		/// </summary>
		private Timer _WaitTimer;

		/// <summary>
		/// Both start at, and are reset to, RTO_UPPER_BOUND (1000 ms).
		/// </summary>
		private int _SmoothedRoundTripTime;
		private int _RetransmissionTimeout;

		/// <summary>
		/// Single slot for the next outgoing message; null means free.
		/// </summary>
		private byte[] _MsgQueue;

		private byte[] _PingBuffer;

		/// <summary>
		/// Unescaped frame layout: [0] SYNCH, [1] flags, [2] length or single byte, [3] header
		/// checksum, [4..] data, then 2 checksum bytes. 4 + 255 + 2 = 261, plus one spare byte that
		/// GetDataChecksum uses for odd-length padding.
		/// </summary>
		private byte[] _TxBuffer;
		/// <summary>
		/// Copy of the last synchronized frame, resent on timeout.
		/// </summary>
		private byte[] _ReTxBuffer;
		/// <summary>
		/// Twice the frame size, because every byte could need an escape.
		/// </summary>
		private byte[] _EscapedTxBuffer;

		/// <summary>
		/// Raw chunk from one Read; _EscapePending carries an ESCAPE seen at the end of one chunk
		/// into the next.
		/// </summary>
		private byte[] _StreamBuffer;
		private bool _EscapePending;

		/// <summary>
		/// Unescaped incoming frame being assembled, with the same layout as _TxBuffer; _RxPos is
		/// the next write index.
		/// </summary>
		private byte[] _RxBuffer;
		private int _RxPos;

		/// <summary>
		/// _SeqNumber is the SN bit of our next synchronized packet. _AckNumber is the AN bit we
		/// send, which is the SN we expect next from the peer.
		/// </summary>
		private bool _SeqNumber;
		private bool _AckNumber;

		#endregion

		#region Ctor

		/// <summary>
		/// Subscribes to the stream before anything else and starts CLOSED; the link thread is not
		/// started until Open or Accept.
		/// </summary>
		public Link(Stream stream, Logger logger)
		{
			_Stream = stream;
			_Stream.DataReceived += new EventHandler(_Stream_DataReceived);

			_Logger = logger;

			_ProtocolState = ProtocolState.CLOSED;
			_RxState = RxState.DetectSynch;
			_OpenCloseResetEvent = new AutoResetEvent(false);
			_ActiveOpen = false;

			_Stop = false;
			_MainThread = null;
			_MainResetEvent = new AutoResetEvent(false);

			_Lock = new Object();

			_RetransmissionTimerEnabled = false;
			_RetransmissionCount = 0;
			_ReadyToSendData = false;
			_ReadyToSendAck = false;
			_ReadyToSendFin = false;
			_UserClose = false;

			// Created without a due time, so it stays idle until Change arms it.
			_WaitTimer = new Timer(new TimerCallback(this.OnWaitTimeout));

			_SmoothedRoundTripTime = RTO_UPPER_BOUND;
			_RetransmissionTimeout = RTO_UPPER_BOUND;

			_MsgQueue = null;

			_PingBuffer = new byte[1] { PING };

			_TxBuffer = new byte[262];
			_TxBuffer[0] = SYNCH;

			_ReTxBuffer = new byte[262];
			_ReTxBuffer[0] = SYNCH;

			_EscapedTxBuffer = new byte[524];

			_StreamBuffer = new byte[512];
			_EscapePending = false;

			_RxBuffer = new byte[262];
			_RxPos = 0;

			_SeqNumber = false;
			_AckNumber = false;
		}

		#endregion

		#region Events

		/// <summary>
		/// Only wakes the link thread; the bytes are read later by ProcessRx on that thread.
		/// </summary>
		private void _Stream_DataReceived(object sender, EventArgs e)
		{
			_MainResetEvent.Set();
		}

		/// <summary>
		/// Indicates that the connection has been closed.
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed;

		/// <summary>
		/// Handlers receive a fresh array copied from the receive buffer (see OnMessageReceived).
		/// </summary>
		internal delegate void MessageReceivedEventHandler(byte[] message);
		/// <summary>
		/// Indicates that a message was received.
		/// </summary>
		public event MessageReceivedEventHandler MessageReceived;

		#endregion

		#region Methods

		#region Open/Close/Abort

		public void Accept()
		{
			// Waiting here on the link thread would stop the very thread that completes the
			// handshake and releases the wait.
			if (_MainThread == Thread.CurrentThread)
			{
				throw new InvalidOperationException("Do not call Accept() from the DrasaTec thread");
			}

			// Open the underlying stream
			_Stream.Accept();

			// No version probe on this side; while in LISTEN, ProcessRx answers the peer's probes.
			Open(false);
		}

		/// <summary>
		/// Opens a connection with client.
		/// </summary>
		public void Open()
		{
			if (_MainThread == Thread.CurrentThread)
			{
				throw new InvalidOperationException("Do not call Open() from the DrasaTec thread");
			}

			// Open the underlying stream
			_Stream.Open();

			// A mismatch, including no reply at all (0), closes the stream and throws
			// VersionException carrying the byte received.
			byte drasatecVersion = GetDrasatecVersion();
			if (drasatecVersion == VersionInfo.CoreVersion)
			{
				Open(true);
				return;
			}
			_Stream.Close();
			throw new VersionException("Drasatec version could not be verified.", drasatecVersion);
		}

		/// <summary>
		/// Starts the link thread before sending SYN, so the reply can be handled. It then blocks
		/// until ESTABLISHED or CloseConnection sets the event, and does not itself report which
		/// one happened.
		/// </summary>
		private void Open(bool activeOpen)
		{
			_UserClose = false;

			_ActiveOpen = activeOpen;
			_Stop = false;
			_MainThread = new Thread(new ThreadStart(this.Main));
			_MainThread.Name = "LinkThread";
			_MainThread.Start();

			if (activeOpen)
			{
				lock (_Lock)
				{
					// The SYN counts as a synchronized packet, so it is retransmitted until acked
					// or until the retry limit aborts.
					SendPacket(Flags.SYN, null);
					_ProtocolState = ProtocolState.SYN_SENT;
					_MainResetEvent.Set();
				}
			}
			else
			{
				// Probes are answered only in this state, so it must be set before the peer starts
				// probing.
				_ProtocolState = ProtocolState.LISTEN;
			}

			_OpenCloseResetEvent.WaitOne();
		}

		/// <summary>
		/// Each round writes one probe and polls Read for up to 500 ms; a zero byte counts as no
		/// answer. For replies 5, none, 5, 5: version=5 with matches=1, then unchanged, 2, 3, and
		/// the loop stops returning 5. A different value restarts the count at 1.
		/// </summary>
		private byte GetDrasatecVersion()
		{
			int matches = 0;
			byte version = 0;
			byte[] readFromInput = new byte[1] {0};
			for (int x = 0; x < PRE_CONNECT_RETRIES && matches < PRE_CONNECT_MATCHES; x++)
			{
				readFromInput[0] = 0;
				_Stream.Write(new byte[1] { PRE_CONNECT }, 0, 1);
				// int TickCount differences stay correct across wraparound because the subtraction
				// wraps too.
				int timeWritten = Environment.TickCount;
				while(_Stream.Read(readFromInput, 0, 1) == 0 && Environment.TickCount - timeWritten < 500);
				if (readFromInput[0] != 0)
				{
					if (version != readFromInput[0])
					{
						version = readFromInput[0];
						matches = 1;
					}
					else
					{
						matches++;
					}
				}
			}
			return version;
		}

		/// <summary>
		/// Determines whether the connection is open.
		/// </summary>
		/// <returns>True if the connection is open; otherwise false.</returns>
		public bool IsOpen()
		{
			bool result;
			lock (_Lock)
			{
				// Only ESTABLISHED counts as open; the closing states return false.
				result = ProtocolState.ESTABLISHED == _ProtocolState;
			}
			return result;
		}

		/// <summary>
		/// Shuts down the connection.
		/// </summary>
		public void Close()
		{
			if (_MainThread == Thread.CurrentThread)
			{
				throw new InvalidOperationException("Do not call Close() from the DrasaTec thread");
			}

			// Set first so the Closed event raised later reports a local close.
			_UserClose = true;

			// When established, Close asks the link thread to send a FIN and waits until
			// CloseConnection ends the closing handshake or aborts it. Otherwise it closes
			// immediately.
			if (IsOpen())
			{ // Start closing handshake
				lock (_Lock)
				{
					_ReadyToSendFin = true;
					_MainResetEvent.Set();
				}

				// Wait for the protocol to this stage
				_OpenCloseResetEvent.WaitOne();
			}
			else
			{ // Connection is either refusing, or just doesnt exist
				CloseConnection("Connection aborted");
			}

			// Thread should be closed now, just join it 
			Log("Joining Main Thread");
			// Returns once Main sees _Stop; it needs a prior Open or Accept, because _MainThread
			// is otherwise null.
			_MainThread.Join();

			_MainThread = null;
		}

		/// <summary>
		/// Closes immediately without a FIN exchange; the message is passed to Closed handlers.
		/// </summary>
		public void Terminate(string message)
		{
			CloseConnection(message);
		}

		/// <summary>
		/// The _Stop check makes repeat calls no-ops. It resets timing so the next connection
		/// starts at 1000 ms, stops the link thread, closes the stream, releases Open/Close waiters
		/// and raises Closed. It can run on a caller's thread, the link thread or the wait timer's
		/// thread.
		/// </summary>
		private void CloseConnection(string message)
		{
			if (!_Stop)
			{
				Log("CloseConnection()");

				_ProtocolState = ProtocolState.CLOSED;
				_SmoothedRoundTripTime = RTO_UPPER_BOUND;
				_RetransmissionTimeout = RTO_UPPER_BOUND;
				_ReadyToSendFin = false;

				_Stop = true;
				_MainResetEvent.Set();

				_Stream.Close();

				_OpenCloseResetEvent.Set();

				OnClosed(new ClosedEventArgs(message, !_UserClose));
			}
		}
		#endregion

		/// <summary>
		/// Sends message over the connection
		/// </summary>
		/// <param name="message">The message bytes to send.</param>
		public void SendMessage(byte[] message)
		{
			// Only one message can wait; a second call throws until ProcessTx has taken the first,
			// even if that one is still unacknowledged on the wire. The length travels in one
			// header byte, and an empty message is dropped in ProcessMsgQueue.
			lock (_Lock)
			{
				if (null != _MsgQueue) { throw new Exception("Not ready to send message"); }
				_MsgQueue = message;
				_MainResetEvent.Set();
			}
		}

		#endregion

		#region Pumps

		/// <summary>
		/// Each pass takes one transmit step and parses all available input under _Lock, and loops
		/// at once if either had work. It then waits outside the lock: until the resend deadline if
		/// a packet is unacked, 250 ms when connected and idle, or indefinitely otherwise.
		/// </summary>
		private void Main()
		{
			Log("Main()");

			while (!_Stop)
			{
				bool noMoreTx;
				bool noMoreRx;
				lock (_Lock)
				{
					noMoreTx = ProcessTx();
					noMoreRx = ProcessRx();
					if (!(noMoreTx && noMoreRx))
					{
						_MainResetEvent.Set(); // there can be more to do, signal self
					}
				}

				if (_RetransmissionTimerEnabled)
				{
					// With RTO 400 and the packet sent 150 ms ago, this waits 250 ms. A value of 0
					// or less skips the wait, so the next ProcessTx resends.
					int toTimeout = _RetransmissionTimeout - (Environment.TickCount - _RetransmissionTimer);
					if (toTimeout > 0)
					{ // Wake up at the moment the Retransmission Timeout occurs
						_MainResetEvent.WaitOne(toTimeout, true);
					}
				}
				else if (_ReadyToSendData)
				{ // send out a ping
					// A ping is sent only if nothing signalled the thread during the idle wait.
					if (!_MainResetEvent.WaitOne(250, true))
					{
						lock (_Lock)
						{
							SendPacket(Flags.NONE, _PingBuffer);
						}
					}
				}
				else
				{
					_MainResetEvent.WaitOne();
				}
			}
		}

		#region Tx

		/// <summary>
		/// Does at most one action per call, in this priority: resend on expiry, FIN, queued
		/// message, bare ACK. It returns true only when it did nothing and neither a FIN nor a
		/// message is still waiting.
		/// </summary>
		private bool ProcessTx()
		{
			if (_RetransmissionTimerEnabled && Environment.TickCount - _RetransmissionTimer > _RetransmissionTimeout)
			{
				if (_RetransmissionCount < MAX_RETRANSMISSION_COUNT)
				{
					Log("MAIN _RetransmissionCount = {0}", _RetransmissionCount);

					// Update the ACK info
					if (_AckNumber)
					{
						_ReTxBuffer[1] |= (byte)Flags.AN;
					}
					else
					{
						_ReTxBuffer[1] &= (byte)~Flags.AN;
					}
					_ReTxBuffer[3] = 0;
					_ReTxBuffer[3] = (byte)~GetHeaderChecksum(_ReTxBuffer);

					// Resend the packet in the ReTx buffer
					int count = IsReTxSet(Flags.SO) || 0 == _ReTxBuffer[2] ? 4 : _ReTxBuffer[2] + 6;
					EscapeAndWrite(_ReTxBuffer, count);
					LogReSent(count);

					// Readjust the timer
					_RetransmissionTimeout = Math.Min(RTO_UPPER_BOUND, 2 * _RetransmissionTimeout);
					_RetransmissionTimer = Environment.TickCount;
					_RetransmissionCount++;
				}
				else
				{ // Terminate the connection
					// Resends happen at counts 0 through 8, so the tenth expiry ends here.
					_RetransmissionTimerEnabled = false;
					CloseConnection("Connection aborted");
				}
			}
			else if (_ReadyToSendFin && _ReadyToSendData)
			{
				Log("MAIN SendFin");
				_ReadyToSendFin = false;
				SendPacket(Flags.FIN | Flags.ACK, null);
				_ProtocolState = ProtocolState.FIN_WAIT;
			}
			else if (null != _MsgQueue && _ReadyToSendData)
			{
				Log("MAIN ProcessMsgQueue");
				ProcessMsgQueue();
			}
			else if (_ReadyToSendAck)
			{
				Log("MAIN SendAck");
				SendPacket(Flags.ACK, null);
			}
			else
			{
				return !_ReadyToSendFin && (null == _MsgQueue);
			}
			return false;
		}

		#endregion

		#region Rx

		/// <summary>
		/// Reads whatever is available, then for each byte stores it, undoes stuffing once inside a
		/// frame and advances the parser. It returns true only when the read produced nothing, so
		/// Main loops again after any data.
		/// </summary>
		private bool ProcessRx()
		{
			int length = _Stream.Read(_StreamBuffer, 0, _StreamBuffer.Length);
			if (0 == length)
			{
				return true;
			}

			for (int pos = 0; pos < length; pos++)
			{
				_RxBuffer[_RxPos] = _StreamBuffer[pos];

				// While listening, a PRE_CONNECT byte that arrives outside a frame is answered
				// with the core version. This is the responder side of GetDrasatecVersion.
				if (_RxState == RxState.DetectSynch && _ProtocolState == ProtocolState.LISTEN && PRE_CONNECT == _RxBuffer[_RxPos])
				{
					_Stream.Write(new byte[1] { VersionInfo.CoreVersion }, 0, 1);
					continue;
				}

				// Get the data byte
				if (RxState.DetectSynch != _RxState)
				{
					if (_EscapePending)
					{
						_RxBuffer[_RxPos] = (byte)(_RxBuffer[_RxPos] ^ ESCAPE_MASK);
						_EscapePending = false;
					}
					else if (ESCAPE == _RxBuffer[_RxPos])
					{
						_EscapePending = true;
						continue;
					}
				}

				_RxPos++;
				switch (_RxState)
				{
					// Only a SYNCH at index 0 is kept; any other byte is discarded by rewinding
					// _RxPos.
					case RxState.DetectSynch:
					{
						if (SYNCH == _RxBuffer[0])
						{
							_RxState = RxState.ReceiveHeader;
						}
						else
						{
							_RxPos = 0;
						}
					} break;
					case RxState.ReceiveHeader:
					{
						if (4 != _RxPos) { continue; }

						// The sender stored the complement of the sum, so a valid header sums to
						// 0xFF. With flags 0x40 and byte 2 = 0, byte 3 is 0xBF, and 0x40 + 0x00 +
						// 0xBF = 0xFF.
						if (0xFF == GetHeaderChecksum(_RxBuffer))
						{
							// SO, control and zero-length frames end at the header; RST, FIN and
							// SYN frames are treated as header-only whatever byte 2 holds.
							if (IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) || 0 == _RxBuffer[2])
							{
								Log("MAIN ProcessPacket");
								ProcessPacket();
								_RxPos = 0;
								_RxState = RxState.DetectSynch;
							}
							else
							{
								_RxState = RxState.ReceiveData;
							}
						}
						else
						{
							LogReceivedInvalid(4);
							// Search remaining buffer for the synch character; when found, the
							// header goes on from it, otherwise the search starts over.
							_RxPos = 0;
							for (int i = 1; i < 4; i++)
							{ 
								if (SYNCH == _RxBuffer[i])
								{
									for (int j = i; j < 4; j++)
									{
										_RxBuffer[j - i] = _RxBuffer[j];
									}
									_RxPos = 4 - i;
									break;
								}
							}

							// No SYNCH among the bad header bytes, so hunting starts over.
							if (0 == _RxPos)
							{
								_RxState = RxState.DetectSynch;
							}
						}
					} break;
					case RxState.ReceiveData:
					{
						// The frame is complete at length + 6 bytes. Including the stored
						// complemented checksum, a valid frame sums to 0xFFFF.
						if (_RxBuffer[2] + 6 == _RxPos)
						{
							if (0xFFFF == GetDataChecksum(_RxBuffer))
							{
								Log("MAIN ProcessPacket");
								ProcessPacket();
								_RxPos = 0;
								_RxState = RxState.DetectSynch;
							}
							else
							{
								LogReceivedInvalid(_RxBuffer[2] + 6);
								_RxPos = 0;
								_RxState = RxState.DetectSynch;
							}
						}
					} break;
				}
			}
			return false;
		}

		#endregion

		#region Low Level

		/// <summary>
		/// Builds the frame in _TxBuffer with the current SN and AN bits. Zero length gives a bare
		/// header, one byte goes in header slot 2 with SO, and longer data follows the header with
		/// a big-endian 16-bit checksum. _SeqNumber is not flipped here; it advances when CheckAck
		/// sees the ack.
		/// </summary>
		private void SendPacket(Flags flags, byte[] data)
		{
			Log("SendPacket: _ReadyToSendData = {0}, _ReadyToSendAck = {1}", _ReadyToSendData, _ReadyToSendAck);
			byte dataLength = (byte)(null == data ? 0 : data.Length);

			_TxBuffer[1] = (byte)flags;
			if (_SeqNumber) { _TxBuffer[1] |= (byte)Flags.SN; }
			if (_AckNumber) { _TxBuffer[1] |= (byte)Flags.AN; }

			// Checksum fields are zeroed before summing so their old contents do not count.
			_TxBuffer[3] = 0;

			int count;
			if (0 == dataLength)
			{
				_TxBuffer[2] = 0x00;
				_TxBuffer[3] = (byte)~GetHeaderChecksum(_TxBuffer);
				count = 4;
			}
			else if (1 == dataLength)
			{
				_TxBuffer[1] |= (byte)Flags.SO;
				_TxBuffer[2] = data[0];
				_TxBuffer[3] = (byte)~GetHeaderChecksum(_TxBuffer);
				count = 4;
			}
			else
			{
				// Fill the Header fields
				_TxBuffer[2] = dataLength;
				_TxBuffer[3] = (byte)~GetHeaderChecksum(_TxBuffer);

				// Fill the Data fields
				Array.Copy(data, 0, _TxBuffer, 4, dataLength);

				// Fill the Data Checksum field
				_TxBuffer[dataLength + 4] = 0;
				_TxBuffer[dataLength + 5] = 0;
				ushort chksum = (ushort)~GetDataChecksum(_TxBuffer);
				_TxBuffer[dataLength + 4] = (byte)(chksum >> 8);
				_TxBuffer[dataLength + 5] = (byte)(chksum);

				count = dataLength + 6;
			}

			LogSent(count);

			EscapeAndWrite(_TxBuffer, count);

			// Timeout and retransmission only for synchronized packets
			if (IsTxSet(Flags.SO | Flags.FIN | Flags.SYN) || dataLength > 0)
			{
				_ReadyToSendData = false; 

				// 261 bytes covers the largest frame: 4 + 255 + 2.
				Array.Copy(_TxBuffer, _ReTxBuffer, 261);
				_RetransmissionTimer = Environment.TickCount;
				_RetransmissionTimerEnabled = true;
				_RetransmissionCount = 0;
			}
			if (IsTxSet(Flags.ACK))
			{
				_ReadyToSendAck = false;
			}
		}

		/// <summary>
		/// Index 0 is the frame's own SYNCH and goes out plain; later SYNCH bytes and every ESCAPE
		/// are stuffed. Each frame is written with a single Write.
		/// </summary>
		private void EscapeAndWrite(byte[] buffer, int length)
		{
			int txCount = 0;
			for (int i = 0; i < length; i++)
			{
				byte b = buffer[i];
				if ((i > 0 && SYNCH == b) || ESCAPE == b)
				{
					_EscapedTxBuffer[txCount++] = ESCAPE;
					b = (byte)(b ^ ESCAPE_MASK);
				}
				_EscapedTxBuffer[txCount++] = b;
			}
			_Stream.Write(_EscapedTxBuffer, 0, txCount);
		}

		/// <summary>
		/// An empty message is dropped without sending, and the slot is freed either way.
		/// </summary>
		private void ProcessMsgQueue()
		{
			Log("ProcessMsgQueue");

			// Send the data as EOR
			if (_MsgQueue.Length > 0)
			{
				SendPacket(Flags.EOR | Flags.ACK, _MsgQueue);
			}

			_MsgQueue = null;
		}

		/// <summary>
		/// One's-complement 8-bit sum of header bytes 1 to 3. One carry fold is enough: the maximum
		/// is 3 × 255 = 0x2FD, which folds to 0xFD + 2 = 0xFF.
		/// </summary>
		private byte GetHeaderChecksum(byte[] buffer)
		{
			ushort checksum = (ushort)(buffer[1] + buffer[2] + buffer[3]);
			checksum = (ushort)((checksum & 0xFF) + (checksum >> 8));
			return (byte)checksum;
		}

		/// <summary>
		/// One's-complement 16-bit sum over the data and both checksum bytes as big-endian words.
		/// For odd length 3, the checksum at 7..8 moves to 8..9 with a zero at 7, the words (4,5),
		/// (6,7), (8,9) are summed, and the bytes are moved back. This writes index length + 6, the
		/// spare byte.
		/// </summary>
		private ushort GetDataChecksum(byte[] buffer)
		{
			ushort word = 0;
			uint checksum = 0;

			int dataLength = buffer[2];
			if (1 == dataLength % 2)
			{ // Pad it out to a word
				buffer[dataLength + 6] = buffer[dataLength + 5];
				buffer[dataLength + 5] = buffer[dataLength + 4];
				buffer[dataLength + 4] = 0;
				dataLength++;
			}

			for (int i = 4; i < dataLength + 6; i += 2)
			{
				word = (ushort)((buffer[i] << 8 & 0xFF00) + buffer[i + 1]);
				checksum = checksum + word;
			}
			// Folds carries until the sum fits in 16 bits.
			while (checksum >> 16 != 0)
			{
				checksum = (checksum & 0xFFFF) + (checksum >> 16);
			}

			if (1 == buffer[2] % 2)
			{ // Restore the original packet data
				dataLength--;
				buffer[dataLength + 4] = buffer[dataLength + 5];
				buffer[dataLength + 5] = buffer[dataLength + 6];
			}

			return (ushort)checksum;
		}

		/// <summary>
		/// Handles one complete, checksum-valid frame according to the state. In the synchronized
		/// states the checks run in order, and any check returning true has fully handled the
		/// frame, so later steps are skipped.
		/// </summary>
		private void ProcessPacket()
		{
			LogReceived(IsRxSet(Flags.SO) || 0 == _RxBuffer[2] ? 4 : _RxBuffer[2] + 6);
			switch (_ProtocolState)
			{
				case ProtocolState.LISTEN: ProcessListen(); break;
				case ProtocolState.SYN_SENT: ProcessSynSent(); break;
				case ProtocolState.SYN_RECEIVED:
				{
					if (CheckSynReceivedSequence()) { break; }
					if (CheckSynReceivedReset()) { break; }
					if (CheckSyn()) { break; }
					if (CheckSynReceivedAck()) { break; }
					EnterEstablished();
					DeliverData();
				} break;
				case ProtocolState.ESTABLISHED:
				{
					if (CheckSequence()) { break; }
					if (CheckReset()) { break; }
					if (CheckSyn()) { break; }
					if (CheckAck()) { break; }
					if (CheckFin()) { break; }
					DeliverData();
				} break;
				case ProtocolState.FIN_WAIT:
				{
					if (CheckSequence()) { break; }
					if (CheckReset()) { break; }
					if (CheckSyn()) { break; }
					if (CheckClosingAck()) { break; }
					CheckFinWaitFin();
				} break;
				case ProtocolState.LAST_ACK:
				{
					if (CheckSequence()) { break; }
					if (CheckClosingReset()) { break; }
					if (CheckSyn()) { break; }
					if (CheckClosingAck()) { break; }
					CheckLastAck();
				} break;
				case ProtocolState.CLOSING:
				{
					if (CheckSequence()) { break; }
					if (CheckClosingReset()) { break; }
					if (CheckSyn()) { break; }
					if (CheckClosingAck()) { break; }
					CheckClosing();
				} break;
				case ProtocolState.TIME_WAIT:
				{
					if (CheckClosingReset()) { break; }
					if (CheckSyn()) { break; }
					if (CheckClosingAck()) { break; }
					CheckTimeWaitFin();
				} break;
				case ProtocolState.CLOSED: ProcessClosed(); break;
			}
		}

		#endregion

		#region Top Level

		/// <summary>
		/// RST is ignored. A stray ACK is answered with RST using the peer's AN as our SN. A SYN
		/// starts the handshake: our SN begins at 0, we expect the flipped peer SN next, and
		/// SYN+ACK is sent and retransmitted until acked.
		/// </summary>
		private void ProcessListen()
		{
			Log("ProcessListen()");
			if (IsRxSet(Flags.RST))
			{
				return;
			}

			if (IsRxSet(Flags.ACK))
			{
				_SeqNumber = IsRxSet(Flags.AN);
				SendPacket(Flags.RST, null);
			}
			else if (IsRxSet(Flags.SYN))
			{
				_SeqNumber = false;
				_AckNumber = !IsRxSet(Flags.SN);
				SendPacket(Flags.ACK | Flags.SYN, null);
				_ProtocolState = ProtocolState.SYN_RECEIVED;
			}
		}

		/// <summary>
		/// A valid ack flips the bit, so an ACK whose AN equals our SN does not acknowledge our
		/// SYN; it gets a RST unless it is one. RST+ACK refuses the connection. SYN+ACK establishes
		/// it and owes an ACK. A bare SYN means both sides opened at once.
		/// </summary>
		private void ProcessSynSent()
		{
			Log("ProcessSynSent()");
			// First check the acknowledgment bit.
			if ((IsRxSet(Flags.ACK)) && (_SeqNumber == IsRxSet(Flags.AN)))
			{
				if (!IsRxSet(Flags.RST))
				{
					_SeqNumber = IsRxSet(Flags.AN);
					SendPacket(Flags.RST, null);
				}
				return;
			}

			// Second, next check the RST bit.
			if (IsRxSet(Flags.RST))
			{
				if (IsRxSet(Flags.ACK))
				{
					_RetransmissionTimerEnabled = false;
					CloseConnection("Connection refused");
				}
				return;
			}

			// Third, check the SYN bit.
			if (IsRxSet(Flags.SYN))
			{
				if (IsRxSet(Flags.ACK))
				{
					_SeqNumber = IsRxSet(Flags.AN);
					_AckNumber = !IsRxSet(Flags.SN);

					_ReadyToSendData = true;
					_ReadyToSendAck = true;
					_RetransmissionTimerEnabled = false;

					_ProtocolState = ProtocolState.ESTABLISHED;
					_OpenCloseResetEvent.Set();
				}
				else
				{
					_SeqNumber = false;
					_AckNumber = !IsRxSet(Flags.SN);
					SendPacket(Flags.ACK | Flags.SYN, null);
					_ProtocolState = ProtocolState.SYN_RECEIVED;
				}
			}
		}

		#region First

		/// <summary>
		/// An in-sequence packet carries the SN we expect. Any other packet is dropped, but unless
		/// it is RST or FIN it is first answered with an ACK using the peer's numbers.
		/// </summary>
		private bool CheckSynReceivedSequence()
		{
			Log("CheckSynReceivedSequence()");
			if (_AckNumber == IsRxSet(Flags.SN))
			{
				return false;
			}

			// Otherwise,... 
			if (!IsRxSet(Flags.RST | Flags.FIN))
			{
				_SeqNumber = IsRxSet(Flags.AN);
				_AckNumber = !IsRxSet(Flags.SN);
				SendPacket(Flags.ACK, null);
			}
			return true;
		}

		/// <summary>
		/// An active opener gives up with "Connection refused"; a passive one goes back to LISTEN
		/// and keeps waiting.
		/// </summary>
		private bool CheckSynReceivedReset()
		{
			Log("CheckSynReceivedReset()");
			if (!IsRxSet(Flags.RST))
			{
				return false;
			}

			// Otherwise,...
			if (_ActiveOpen)
			{
				_RetransmissionTimerEnabled = false;
				CloseConnection("Connection refused");
			}
			else
			{ // Return to listen state
				_RetransmissionTimerEnabled = false;
				_ProtocolState = ProtocolState.LISTEN;
			}
			return true;
		}

		/// <summary>
		/// A SYN in a synchronized state resets and closes the link; the RST takes its SN from the
		/// peer's AN when ACK is present, otherwise 0.
		/// </summary>
		private bool CheckSyn()
		{
			Log("CheckSyn()");
			if (!IsRxSet(Flags.SYN))
			{
				return false;
			}

			//Otherwise,...
			if (IsRxSet(Flags.ACK))
			{
				_SeqNumber = IsRxSet(Flags.AN);
			}
			else
			{
				_SeqNumber = false;
			}
			SendPacket(Flags.RST, null);
			CloseConnection("Connection reset");
			return true;
		}

		/// <summary>
		/// Without ACK, the packet is dropped. An AN differing from our SN acknowledges our
		/// SYN+ACK, and false lets ProcessPacket go on to EnterEstablished. An equal AN is answered
		/// with RST.
		/// </summary>
		private bool CheckSynReceivedAck()
		{
			Log("CheckSynReceivedAck()");
			if (!IsRxSet(Flags.ACK))
			{
				return true;
			}

			// Otherwise continue processing
			if (_SeqNumber != IsRxSet(Flags.AN))
			{
				return false;
			}
			else
			{
				if (_ActiveOpen)
				{
					_RetransmissionTimerEnabled = false;
					_SeqNumber = IsRxSet(Flags.AN);
					SendPacket(Flags.RST, null);
					CloseConnection("Connection refused");
				}
				else
				{ // Return to listen state
					_RetransmissionTimerEnabled = false;
					_SeqNumber = IsRxSet(Flags.AN);
					SendPacket(Flags.RST, null);
					_ProtocolState = ProtocolState.LISTEN;
				}
				return true;
			}
		}

		/// <summary>
		/// Any packet while closed gets a reset. With ACK, the RST takes the peer's AN; otherwise
		/// RST+ACK acknowledges the peer's SN.
		/// </summary>
		private void ProcessClosed()
		{
			Log("ProcessClosed()");
			if (IsRxSet(Flags.ACK))
			{
				_SeqNumber = IsRxSet(Flags.AN);
				SendPacket(Flags.RST, null);
			}
			else
			{
				_SeqNumber = false;
				_AckNumber = !IsRxSet(Flags.SN);

				SendPacket(Flags.RST | Flags.ACK, null);
			}
		}

		/// <summary>
		/// Takes our next SN from the peer's ack, allows sending and releases the blocked Accept.
		/// </summary>
		private void EnterEstablished()
		{ // Switch to ESTABLISHED state and continue processing
			Log("EnterEstablished()");
			_SeqNumber = IsRxSet(Flags.AN);
			_ReadyToSendData = true;
			_ProtocolState = ProtocolState.ESTABLISHED;
			_OpenCloseResetEvent.Set();
		}

		#endregion

		#region Second

		private bool CheckSequence()
		{
			Log("CheckSequence()");
			// Only synchronized packets are sequence-checked; bare ACKs pass through.
			if (IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) || 0 < _RxBuffer[2])
			{
				if (_AckNumber == IsRxSet(Flags.SN))
				{
					return false;
				}

				// Otherwise,..
				if (IsRxSet(Flags.RST | Flags.FIN))
				{
					return true;
				}

				// Otherwise
				if (IsRxSet(Flags.SYN) && !IsRxSet(Flags.ACK))
				{ // send RST and terminate the connection
					_SeqNumber = IsRxSet(Flags.AN);
					_AckNumber = !IsRxSet(Flags.SN);
					SendPacket(Flags.RST | Flags.ACK, null);

					_RetransmissionTimerEnabled = false;
					CloseConnection("Connection reset");
				}
				else
				{
					_ReadyToSendAck = true;
				}

				return true;
			}
			return false;
		}

		private bool CheckReset()
		{
			Log("CheckReset()");
			// Any RST ends an established or FIN_WAIT connection at once.
			if (!IsRxSet(Flags.RST))
			{
				return false;
			}

			// Otherwise,...
			_RetransmissionTimerEnabled = false;
			CloseConnection("Connection reset");
			return true;
		}

		private bool CheckAck()
		{ // continue processing
			// An ACK whose AN differs from our SN acknowledges our outstanding packet: it stops
			// the timer, flips our SN and allows the next send. It returns false so the same
			// packet can still carry a FIN or data.
			Log("CheckAck()");
			if (IsRxSet(Flags.ACK))
			{
				if (_SeqNumber != IsRxSet(Flags.AN))
				{
					_RetransmissionTimerEnabled = false;
					if (0 == _RetransmissionCount)
					{ // we are only interested in the roundtrip time for the first transmission of a packet
						// Resent packets give ambiguous samples, so only first transmissions
						// update SRTT. SRTT 100 with sample 60 gives 85 + 9 = 94 and RTO 155; SRTT
						// 1000 with sample 200 gives 880 and RTO min(1000, 1452) = 1000.
						int roundTripTime = Environment.TickCount - _RetransmissionTimer;
						_SmoothedRoundTripTime = (int)((SRTT_SMOOTHING_FACTOR * _SmoothedRoundTripTime) + ((1.0 - SRTT_SMOOTHING_FACTOR) * roundTripTime));
						_RetransmissionTimeout = (int)Math.Min(RTO_UPPER_BOUND, Math.Max(RTO_LOWER_BOUND, RTO_DELAY_VARIANCE_FACTOR * _SmoothedRoundTripTime));
					}
					_SeqNumber = IsRxSet(Flags.AN);
					_ReadyToSendData = true;
				}
				return false;
			}

			// Segment doesnt have ack set, but may contain data
			// If Only the SMTU is set, then the segment must be a PING, send Ack
			if (IsRxSet(Flags.SO) && PING == _RxBuffer[2])
			{ // SND.NXT<-SND.NXT + SIZE(message) and SND.UNA<-SND.UNA+SIZE(message). 
				_AckNumber = !IsRxSet(Flags.SN);
				_ReadyToSendAck = true; // send an Ack
			}

			// end the step
			return true;
		}

		private bool CheckClosingAck()
		{
			Log("CheckClosingAck()");
			// Closing states handle only packets that carry ACK.
			if (!IsRxSet(Flags.ACK))
			{
				return true;
			}

			// Otherwise continue processing FIN WAIT, CLOSING or TIME_WAIT
			return false;
		}

		private bool CheckFin()
		{
			Log("CheckFin()");
			// Answers the peer's FIN with one FIN+ACK that both acks it and carries our own FIN,
			// retransmitted until acked; CheckLastAck then closes.
			if (!IsRxSet(Flags.FIN))
			{
				return false;
			}

			// Otherwise,...
			_RetransmissionTimerEnabled = false;
			_SeqNumber = IsRxSet(Flags.AN);
			_AckNumber = !IsRxSet(Flags.SN);

			// Send an ACK, to the received fin, but also send out a seperate fin (hence ack)
			SendPacket(Flags.FIN | Flags.ACK, null);

			_ProtocolState = ProtocolState.LAST_ACK;
			return true;
		}

		private bool CheckFinWaitFin()
		{
			// After our FIN, packets without FIN are ignored and a FIN carrying data resets the
			// link. An AN differing from our SN means our FIN was acked, so the link goes to
			// TIME_WAIT; otherwise both FINs crossed and it goes to CLOSING. The peer's FIN is
			// acked either way.
			Log("CheckFinWaitFin()");
			if (!IsRxSet(Flags.FIN))
			{
				return true;
			}

			// Otherwise,..
			_RetransmissionTimerEnabled = false;

			if (_RxBuffer[2] > 0)
			{ // RFC oversight, segment could be a FIN with data. In this case, send RST and abort the connection
				_SeqNumber = IsRxSet(Flags.AN);
				_AckNumber = !IsRxSet(Flags.SN);

				SendPacket(Flags.RST | Flags.ACK, null);
				CloseConnection("Conection reset");
				return true;
			}

			if (_SeqNumber != IsRxSet(Flags.AN))
			{
				Log("    Got the expected AN, starting WaitTimer");
				// With RTO 300, the link closes 600 ms later in OnWaitTimeout unless another FIN
				// restarts the timer.
				_WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
				_ProtocolState = ProtocolState.TIME_WAIT;
			}
			else
			{
				Log("    Got the wrong AN, entering CLOSING state");
				_ProtocolState = ProtocolState.CLOSING;
			}

			_SeqNumber = IsRxSet(Flags.AN);
			_AckNumber = !IsRxSet(Flags.SN);
			SendPacket(Flags.ACK, null);
			return true;
		}

		private bool CheckLastAck()
		{
			Log("CheckLastAck()");
			// The ack of our FIN ends the connection.
			if (_SeqNumber != IsRxSet(Flags.AN))
			{
				_RetransmissionTimerEnabled = false;
				CloseConnection("Connection closed");
			}
			return true;
		}

		private bool CheckClosing()
		{
			Log("CheckClosing()");
			// Once our FIN is acked, the crossed close waits out TIME_WAIT like the normal one.
			if (_SeqNumber != IsRxSet(Flags.AN))
			{
				_WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
				_ProtocolState = ProtocolState.TIME_WAIT;
			}
			return true;
		}

		private bool CheckTimeWaitFin()
		{
			// A repeated FIN means the peer missed our ACK, so it is acked again and the wait
			// timer restarts.
			Log("CheckTimeWaitFin()");
			if (!IsRxSet(Flags.ACK))
			{
				return true;
			}

			if (!IsRxSet(Flags.FIN))
			{
				return true;
			}

			//Otherwise,..
			_SeqNumber = IsRxSet(Flags.AN);
			_AckNumber = !IsRxSet(Flags.SN);

			SendPacket(Flags.ACK, null);
			_WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);

			return true;
		}

		#endregion

		#region Third

		private bool CheckClosingReset()
		{
			Log("CheckClosingReset()");
			// In closing states a RST ends the link with "Connection closed" instead of a reset
			// message.
			if (!IsRxSet(Flags.RST))
			{
				return false;
			}

			// Otherwise,...
			CloseConnection("Connection closed");
			return true;
		}

		private void DeliverData()
		{
			// Delivers the one SO byte from header slot 2 or the data from index 4, and owes an
			// ACK for the peer's next SN. Handlers run on the link thread with _Lock held, so
			// calling Close or Open from them throws.
			Log("DeliverData()");
			if (IsRxSet(Flags.SO))
			{ // send Ack
				_AckNumber = !IsRxSet(Flags.SN);
				_ReadyToSendAck = true;
				OnMessageReceived(_RxBuffer, 2, 1);
			}
			else if (_RxBuffer[2] > 0)
			{ // send Ack
				_AckNumber = !IsRxSet(Flags.SN);
				_ReadyToSendAck = true;
				OnMessageReceived(_RxBuffer, 4, _RxBuffer[2]);
			}
		}

		private void OnWaitTimeout(object state)
		{
			// Runs on a timer thread and takes _Lock to stay serialized with the link thread.
			Log("WaitTimeout()");

			lock (_Lock)
			{
				CloseConnection("Connection closed");
			}
		}

		#endregion

		#endregion

		#endregion

		#region Utility

		/// <summary>
		/// True if any of the given bits is set, so IsRxSet(RST | FIN) tests for either.
		/// </summary>
		private bool IsTxSet(Flags flags)
		{
			return (_TxBuffer[1] & (byte)flags) > 0 ? true : false;
		}

		private bool IsReTxSet(Flags flags)
		{
			return (_ReTxBuffer[1] & (byte)flags) > 0 ? true : false;
		}

		private bool IsRxSet(Flags flags)
		{
			return (_RxBuffer[1] & (byte)flags) > 0 ? true : false;
		}

		private void LogSent(int count)
		{
			LogValid("SENT", _TxBuffer, count);
		}

		private void LogReSent(int count)
		{
			LogValid("RE-SENT", _ReTxBuffer, count);
		}

		private void LogReceived(int count)
		{ // Smtu, Sync, Fin, Ack, Rst bits are set, or there is data
			LogValid("RECEIVED", _RxBuffer, count);
		}

		private void LogValid(string s, byte[] buffer, int count)
		{
			// Logs the label, flag names, hex frame bytes and current state.
			Flags control = (Flags)buffer[1];
			Log("{0} <CTL={1}> {2}, {3}"
				, s
				, control.ToString()
				, BitConverter.ToString(buffer, 0, count)
				, _ProtocolState.ToString());
		}

		private void LogReceivedInvalid(int count)
		{
			Log("INVALID {0}"
				, BitConverter.ToString(_RxBuffer, 0, count));
		}

		private void Log(string format, params object[] args)
		{
			// Does nothing without a logger; each format is prefixed with "Link:".
			if (null != _Logger) { _Logger.Log("Link:" + format, args); }
		}

		#endregion

		#region Event Triggers

		private void OnClosed(ClosedEventArgs e)
		{
			// The delegate is copied first so a handler removed between the check and the call
			// cannot leave it null.
			EventHandler<ClosedEventArgs> del = Closed;
			if (null != del)
			{
				del(this, e);
			}
		}

		private void OnMessageReceived(byte[] buffer, int offset, int count)
		{
			// Copies the bytes out because _RxBuffer is reused for the next frame; no copy is made
			// when nobody subscribes.
			MessageReceivedEventHandler del = MessageReceived;
			if (null != del)
			{
				byte[] msg = new byte[count];
				Array.Copy(buffer, offset, msg, 0, count);
				del(msg);
			}
		}

		#endregion
	}
}
