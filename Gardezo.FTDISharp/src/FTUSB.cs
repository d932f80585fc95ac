/*
 * Wraps the FTD2XX FTDI object for serial-port style I/O. Each operation calls the driver, casts
 * the returned status to the private FT_STATUS, and throws FTDIException naming the native
 * function on any non-OK result. OpenBySerialNumber starts a worker thread that waits for
 * receive-character events and raises DataReceived. Close stops that thread by setting the stop
 * flag, closing the device, signalling the event and joining. The thread is created once in the
 * constructor and cleared by Close, so each instance supports one open/close cycle.
 */
using System;
using FTD2XX_NET;

namespace Gardezo.FTDISharp
{
	public class FTUSB
	{
		public enum FT_DATA_BITS : byte
		{
			FT_BITS_8 = 8,
			FT_BITS_7 = 7,
		}

		public enum FT_PARITY : byte
		{
			FT_PARITY_NONE = 0,
			FT_PARITY_ODD = 1,
			FT_PARITY_EVEN = 2,
			FT_PARITY_MARK = 3,
			FT_PARITY_SPACE = 4,
		}

		public enum FT_STOP_BITS : byte
		{
			/// <summary>
			/// Raw values passed straight to the driver: one stop bit is 0 and two stop bits is 2.
			/// </summary>
			FT_STOP_BITS_1 = 0,
			FT_STOP_BITS_2 = 2,
		}

		public enum FT_FLOW_CONTROL : ushort
		{
			FT_FLOW_NONE = 0,
			/// <summary>
			/// The flow modes sit in the high byte: RTS_CTS is 0x100, DTR_DSR is 0x200 and XON_XOFF
			/// is 0x400.
			/// </summary>
			FT_FLOW_RTS_CTS = 1 << 8,
			FT_FLOW_DTR_DSR = 2 << 8,
			FT_FLOW_XON_XOFF = 4 << 8,
		}

		/// <summary>
		/// Driver status values are cast into this enum, so its implicit numbering (0 through 18)
		/// must line up with the driver's own status codes.
		/// </summary>
		private enum FT_STATUS : int
		{
			FT_OK = 0,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_NOT_SUPPORTED,
			FT_OTHER_ERROR
		}

		FTDI m_ftdi;

		public FTUSB()
		{
			m_ftdi = new FTDI();
			// Created unsignalled; each Set releases a single WaitOne and then resets itself.
			m_resetEvent = new System.Threading.AutoResetEvent(false);
			m_thread = new System.Threading.Thread( Run );
			m_thread.Name = "FTUSB";

		}

		public event EventHandler DataReceived;

		public void OpenBySerialNumber( string serialNumber )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.OpenBySerialNumber( serialNumber );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_OpenEx" );

			// Cleared before the thread starts so that Run enters its loop.
			m_stop = false;
			m_thread.Start();
		}

		public void SetVidPid( uint vid, uint pid )
		{
		}

		public void GetVidPid( ref uint vid, ref uint pid )
		{
		}

		public void SetBaudRate( uint baudRate )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.SetBaudRate( baudRate );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_SetBaudRate" );
		}

		public void SetDataCharacteristics( FT_DATA_BITS wordLength, FT_STOP_BITS stopBits, FT_PARITY parity )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			// Each enum is cast to its underlying byte, e.g. FT_BITS_8 becomes 8 and
			// FT_PARITY_EVEN becomes 2.
			status = ( FT_STATUS )m_ftdi.SetDataCharacteristics( ( byte )wordLength, ( byte )stopBits, ( byte )parity );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_SetDataCharacteristics" );
		}

		public void SetFlowControl( FT_FLOW_CONTROL flowControl, byte Xon, byte Xoff )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.SetFlowControl( ( ushort )flowControl, Xon, Xoff );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_SetFlowControl" );
		}

		public void SetDTR( bool dtr )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.SetDTR( dtr );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, dtr ? "FT_SetDtr" : "FT_ClrDtr" );
		}

		public void SetRTS( bool rts )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.SetRTS( rts );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, rts ? "FT_SetRts" : "FT_ClrRts" );
		}

		public void SetTimeouts( uint readTimeout, uint writeTimeout )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.SetTimeouts( readTimeout, writeTimeout );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_SetTimeouts" );
		}

		public bool IsOpen()
		{
			return m_ftdi.IsOpen;
		}

		/// <summary>
		/// Written on the caller's thread by OpenBySerialNumber and Close, and read by Run on the
		/// worker thread; once it is true, further Close calls do nothing.
		/// </summary>
		private bool m_stop;

		public void Close()
		{
			if ( !m_stop )
			{
				// Set before the event is signalled, so the woken thread sees the stop request and
				// leaves its loop.
				m_stop = true;

				FT_STATUS status = FT_STATUS.FT_OK;
				// this will stop any pending reads
				status = ( FT_STATUS )m_ftdi.Close();

				// Wakes the worker blocked in WaitOne; without this, Join could wait indefinitely.
				m_resetEvent.Set();

				if ( status != FT_STATUS.FT_OK )
					ThrowFTDIException( status, "FT_Close" );

				m_thread.Join();
				m_thread = null;
			}
		}

		/// <summary>
		/// bytesReturned tells how many bytes the driver actually placed in buffer.
		/// </summary>
		public void Read( byte[] buffer, uint bytesToRead, ref uint bytesReturned )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			status = ( FT_STATUS )m_ftdi.Read( buffer, bytesToRead, ref bytesReturned );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_Read" );
		}

		public void Write( byte[] buffer, uint bytesToWrite, ref uint bytesWritten )
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			
			// The wrapper's Write takes its count as an int, hence the cast.
			status = ( FT_STATUS )m_ftdi.Write( buffer, ( int )bytesToWrite, ref bytesWritten );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_Write" );
		}

		// Returns the number of bytes waiting in the receive queue.
		public void GetRxBytesAvailable( ref uint bytesAvailable )
		{
			FT_STATUS status = FT_STATUS.FT_OK;

			// The error message names FT_GetQueueStatus, the native call that reports the receive
			// queue length.
			status = ( FT_STATUS )m_ftdi.GetRxBytesAvailable( ref bytesAvailable );
			if ( status != FT_STATUS.FT_OK )
				ThrowFTDIException( status, "FT_GetQueueStatus" );
		}

		System.Threading.AutoResetEvent m_resetEvent;
		System.Threading.Thread m_thread;

		/// <summary>
		/// Registers m_resetEvent for receive-character notifications, then loops on it.
		/// DataReceived handlers therefore run on this worker thread, not on a UI thread.
		/// </summary>
		private void Run()
		{
			// Need to enable the data ready event
			m_ftdi.SetEventNotification( FTDI.FT_EVENTS.FT_EVENT_RXCHAR, m_resetEvent );

			while ( !m_stop )
			{
				m_resetEvent.WaitOne();

				// The wake that Close triggers comes after the device is closed, so it raises
				// nothing.
				if ( !m_stop )
					OnDataReceived( EventArgs.Empty );
			}
		}

		private void ThrowFTDIException( FT_STATUS status, string functionName )
		{
			// The status prints as its enum name, e.g. "Error FT_DEVICE_NOT_FOUND in function
			// FT_OpenEx".
			throw new FTDIException( string.Format( "Error {0} in function {1}", status, functionName ) );
		}

		void OnDataReceived( EventArgs e )
		{
			// The handler is copied to a local first, so an unsubscribe between the null check and
			// the call cannot leave a null delegate to invoke.
			EventHandler handler = DataReceived;
			if ( handler != null )
			{
				handler( this, e );
			}
		}
	}
}
