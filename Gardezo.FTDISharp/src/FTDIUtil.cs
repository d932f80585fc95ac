using System;
using System.Collections.Generic;
using FTD2XX_NET;
using System.Xml;

namespace Gardezo.FTDISharp
{
	/// <summary>
	/// Static helpers that list FTDI devices by serial string and rewrite an FT232R EEPROM, either
	/// the serial number alone or a full configuration read from XML. Failures after the argument
	/// checks reach callers as FTDIException.
	/// </summary>
	public class FTDIUtil
	{
		// Just the serial string
		// e.g. "A7006XMO"
		public static List<string> GetUSBDeviceList(  )
		{
			// -1 turns off the ID filter, so every attached device is listed.
			return GetUSBDeviceList( -1 );
		}

		/// <summary>
		/// Lists the serials of devices whose ID equals vendorDevID. Any negative value matches all
		/// devices. Returns an empty list when the count query fails, when no device is attached,
		/// or when the list query throws.
		/// </summary>
		public static List<string> GetUSBDeviceList( int vendorDevID )
		{
			List<string> serials = new List<string>();

			UInt32 ftdiDeviceCount = 0;
			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			// Create new instance of the FTDI device class
			FTDI ftdi = new FTDI();

			// Determine the number of FTDI devices connected to the machine
			ftStatus = ftdi.GetNumberOfDevices( ref ftdiDeviceCount );

			// Check status
			if ( ftStatus != FTDI.FT_STATUS.FT_OK )
				return serials;

			// If no devices available, then count will be 0
			if ( ftdiDeviceCount == 0 )
				return serials;

			// Allocate storage
			FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ ftdiDeviceCount ];

			// Populate our device list
			try
			{
				ftStatus = ftdi.GetDeviceList( ftdiDeviceList );
			}
			catch
			{
				// An enumeration failure gives an empty list rather than an exception, so a caller
				// polling on a timer never sees an error here.
				return serials;
			}

			for ( int i = 0; i < ftdiDeviceCount; ++i )
			{
				if ( vendorDevID < 0 || ftdiDeviceList[ i ].ID == vendorDevID )
				{
					// A device with a blank serial is reported as the placeholder
					// "UnknownSerialNumber". Several such devices produce duplicate entries, so
					// the list is not a set of unique keys.
					if ( ftdiDeviceList[ i ].SerialNumber != "" )
						serials.Add( ftdiDeviceList[ i ].SerialNumber );
					else
						serials.Add( "UnknownSerialNumber" );
				}

			}

			// Return the list
			return serials;
		}

		/// <summary>
		/// Programs a USB device with a given serial number
		/// </summary>
		/// <param name="curSN">The serial number of the device to program</param>
		/// <param name="newSN">The serial number to program</param>
		public static void SetSerialNumber( string curSN, string newSN )
		{
			// Checked before any device access, so an empty value never reaches the EEPROM.
			if ( string.IsNullOrEmpty( newSN ) )
			{
				throw new FTDIException( "FTDISharp - Cannot set an empty serial number" );
			}

			// Equal serials skip the read, the write and the port cycle. The comparison is ordinal
			// and case-sensitive.
			if ( curSN == newSN )
			{
				// Nothing to do since it is already programmed
				return;
			}

			// dev stays null if OpenDevice throws, because that method closes its own instance.
			// The finally block then has nothing to close.
			FTDI dev = null;
			// Read-modify-write: the whole EEPROM image is read first, so every field except
			// SerialNumber is written back unchanged.
			try
			{
				// Open the specified device
				dev = OpenDevice( curSN );

				// Read the EEPROM
				FTDI.FT232R_EEPROM_STRUCTURE data = ReadEEPROM( dev );

				// Configure the serial number
				data.SerialNumber = newSN;

				// Push all data back to the device
				WriteEEPROM( dev, data );

				// Cycle the port so that the serial number change takes effect
				dev.CyclePort();
			}
			catch ( Exception ex )
			{
				// Wraps every failure, including FTDIException from the helpers, and keeps the
				// cause as the inner exception. The inner message is prefixed again.
				throw new FTDIException( "FTDISharp - Failed to set serial number: " + ex.Message, ex );
			}
			finally
			{
				// Runs after CyclePort as well as after a failure.
				if ( dev != null )
					dev.Close();
			}

		}

		/// <summary>
		/// Writes the XML configuration as is, keeping the file's SerialNumber.
		/// </summary>
		public static void ConfigureFTDI( string curSN, string confFile )
		{
			ConfigureFTDI( curSN, confFile, null );
		}

		/// <summary>
		/// Nothing is read from the device. Every EEPROM field comes from the XML, and any field
		/// ReadXML does not set keeps the default of a new structure. A non-empty newSN overrides
		/// the file's SerialNumber; null or empty keeps it.
		/// </summary>
		public static void ConfigureFTDI( string curSN, string confFile, string newSN )
		{
			FTDI.FT232R_EEPROM_STRUCTURE data;
			try
			{
				// Read the config file
				data = ReadXML( confFile );
			}
			catch ( Exception ex )
			{
				// Parse errors surface before any device is opened, so a bad file never reaches a
				// chip.
				throw new FTDIException( "FTDISharp - Failed to read configuration XML: " + ex.Message, ex );
			}

			// Applied after parsing so that it takes precedence over the SerialNumber element.
			if ( !string.IsNullOrEmpty( newSN ) )
				data.SerialNumber = newSN;

			FTDI dev = null;
			try
			{
				// Open the specified device
				dev = OpenDevice( curSN );

				// Push all data back to the device
				WriteEEPROM( dev, data );

				// Cycle the port so that the serial number change takes effect
				dev.CyclePort();
			}
			catch ( Exception ex )
			{
				throw new FTDIException( "FTDISharp - Failed to set serial number: " + ex.Message, ex );
			}
			finally
			{
				if ( dev != null )
					dev.Close();
			}
		}

		// Open the device with the specified serial number
		private static FTDI OpenDevice( string serialNumber )
		{
			// Create the object to access the FTDI device
			FTDI dev = new FTDI();

			FTDI.FT_STATUS status = dev.OpenBySerialNumber( serialNumber );
			if ( status != FTDI.FT_STATUS.FT_OK )
			{
				// Closed before throwing because the caller never receives this instance and could
				// not close it.
				dev.Close();
				throw new FTDIException( "Failed to connect to FTDI device: " + serialNumber );
			}

			return dev;
		}

		// Writes the specified EEPROM structure to the given FTDI device
		private static void WriteEEPROM( FTDI dev, FTDI.FT232R_EEPROM_STRUCTURE data )
		{
			// Write the device EEPROM state
			FTDI.FT_STATUS status = dev.WriteFT232REEPROM( data );
			if ( status != FTDI.FT_STATUS.FT_OK )
			{
				throw new FTDIException( "Failed to write FTDI EEPROM" );
			}
		}

		// Read the EEPROM structure from the given FTDI device
		private static FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROM( FTDI dev )
		{
			// Read the device EEPROM state
			FTDI.FT232R_EEPROM_STRUCTURE data = new FTDI.FT232R_EEPROM_STRUCTURE();
			
			// The library fills the passed structure in place, and that same instance is returned.
			FTDI.FT_STATUS status = dev.ReadFT232REEPROM( data );
			if ( status != FTDI.FT_STATUS.FT_OK )
			{
				throw new FTDIException( "Failed to read FTDI EEPROM" );
			}

			return data;
		}

		// Reads the XML configuration file for the device configuration parameters
		private static FTDI.FT232R_EEPROM_STRUCTURE ReadXML( string file )
		{
			XmlDocument doc = new XmlDocument();
			doc.Load( file );

			// Sections are looked up relative to the root element, so each one must be a direct
			// child of the root. The root's own name is never checked.
			XmlElement root = doc.DocumentElement;
			FTDI.FT232R_EEPROM_STRUCTURE data = new FTDI.FT232R_EEPROM_STRUCTURE();

			XmlElement section;
			XmlElement elem;					// leaf node
			XmlElement elemTmp;					// temporary node

			String sectionName;			// section node name
			String elemName;					// leaf node name

			String chipType = "";

			// Parse relevant config sections

			// Chip type
			sectionName = "Chip_Details";
			section = ( XmlElement )root.SelectSingleNode( sectionName );
			if ( section == null )
				throw new XmlException( "Missing section: " + sectionName );

			// Type is compared after ToUpper, so case does not matter. A missing or empty Type
			// leaves chipType empty and fails the check below.
			elem = ( XmlElement )section.SelectSingleNode( "Type" );
			if ( elem != null && elem.InnerText != null && elem.InnerText.Length > 0 )
				chipType = elem.InnerText.ToUpper();

			// Check chip type
			if ( chipType != "FT232R" )
			{
				throw new NotSupportedException( "Unknown FTDI chip type.");
	 		}

			// USB Descriptors
			sectionName = "USB_Device_Descriptor";
			section = ( XmlElement )root.SelectSingleNode( sectionName );
			if ( section == null )
				throw new XmlException( "Missing section: " + sectionName );

			// Parsed as hex, for example "6001" gives 24577. A missing element here, or anywhere
			// below, raises NullReferenceException rather than XmlException. ConfigureFTDI wraps
			// both kinds.
			elem = ( XmlElement )section.SelectSingleNode( "idProduct" );
			data.ProductID = Convert.ToUInt16( elem.InnerText, 16 );

			elem = ( XmlElement )section.SelectSingleNode( "idVendor" );
			data.VendorID = Convert.ToUInt16( elem.InnerText, 16 );

			// USB Configuration
			sectionName = "USB_Config_Descriptor";
			section = ( XmlElement )root.SelectSingleNode( sectionName );
			if ( section == null )
				throw new XmlException( "Missing section: " + sectionName );

			elem = ( XmlElement )section.SelectSingleNode( "IOpullDown" );
			// Convert.ToBoolean accepts only "true" or "false" in any case, with surrounding
			// whitespace allowed. Values such as "1" or "yes" throw FormatException.
			data.PullDownEnable = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )section.SelectSingleNode( "MaxPower" );
			// Parsed as decimal, unlike the hex IDs above.
			data.MaxPower = Convert.ToUInt16( elem.InnerText );

			elemName = "bmAttributes";
			elemTmp = ( XmlElement )section.SelectSingleNode( elemName );
			if ( elemTmp == null )
				throw new XmlException( "Missing subsection: " + sectionName + "/" + elemName );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "RemoteWakeupEnabled" );
			data.RemoteWakeup = Convert.ToBoolean( elem.InnerText );

			// SelfPowered wins when it is present and non-empty. Otherwise BusPowered is read and
			// inverted, so BusPowered "true" gives SelfPowered false.
			elem = ( XmlElement )elemTmp.SelectSingleNode( "SelfPowered" );
			if ( elem != null && elem.InnerText != null && elem.InnerText.Length > 0 )
				data.SelfPowered = Convert.ToBoolean( elem.InnerText );
			else
			{
				elem = ( XmlElement )elemTmp.SelectSingleNode( "BusPowered" );
				data.SelfPowered = !Convert.ToBoolean( elem.InnerText );
			}

			// USB Descriptiors (strings)
			sectionName = "USB_String_Descriptors";
			section = ( XmlElement )root.SelectSingleNode( sectionName );
			if ( section == null )
				throw new XmlException( "Missing section: " + sectionName );

			elem = ( XmlElement )section.SelectSingleNode( "Manufacturer" );
			data.Manufacturer = elem.InnerText;

			elem = ( XmlElement )section.SelectSingleNode( "Product_Description" );
			data.Description = elem.InnerText;

			elem = ( XmlElement )section.SelectSingleNode( "SerialNumber_Enabled" );
			data.SerNumEnable = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )section.SelectSingleNode( "SerialNumber" );
			data.SerialNumber = elem.InnerText;

			// The SerialNumberPrefix element feeds ManufacturerID.
			elem = ( XmlElement )section.SelectSingleNode( "SerialNumberPrefix" );
			data.ManufacturerID = elem.InnerText;

			// Hardware specific
			sectionName = "Hardware_Specific";
			section = ( XmlElement )root.SelectSingleNode( sectionName );
			if ( section == null )
				throw new XmlException( "Missing section: " + sectionName );

			elem = ( XmlElement )section.SelectSingleNode( "HighIO" );
			data.HighDriveIOs = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )section.SelectSingleNode( "D2XXDriver" );
			// The D2XXDriver element feeds RIsD2XX.
			data.RIsD2XX = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )section.SelectSingleNode( "ExternalOscillator" );
			data.UseExtOsc = Convert.ToBoolean( elem.InnerText );

			elemName = "Invert_RS232_Signals";
			elemTmp = ( XmlElement )section.SelectSingleNode( elemName );
			if ( elemTmp == null )
				throw new XmlException( "Missing subsection: " + sectionName + "/" + elemName );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "TXD" );
			data.InvertTXD = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "RXD" );
			data.InvertRXD = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "RTS" );
			data.InvertRTS = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "CTS" );
			data.InvertCTS = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "DTR" );
			data.InvertDTR = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "DSR" );
			data.InvertDSR = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "DCD" );
			data.InvertDCD = Convert.ToBoolean( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "RI" );
			data.InvertRI = Convert.ToBoolean( elem.InnerText );

			elemName = "IO_Controls";
			elemTmp = ( XmlElement )section.SelectSingleNode( elemName );
			if ( elemTmp == null )
				throw new XmlException( "Missing subsection: " + sectionName + "/" + elemName );

			// Each C0 to C4 value must be one of the names in ParseIOControl, exact case, or
			// parsing throws.
			elem = ( XmlElement )elemTmp.SelectSingleNode( "C0" );
			data.Cbus0 = ParseIOControl( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "C1" );
			data.Cbus1 = ParseIOControl( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "C2" );
			data.Cbus2 = ParseIOControl( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "C3" );
			data.Cbus3 = ParseIOControl( elem.InnerText );

			elem = ( XmlElement )elemTmp.SelectSingleNode( "C4" );
			data.Cbus4 = ParseIOControl( elem.InnerText );

			return data;
		}

		// Converts a symbolic text name to a byte index
		private static byte ParseIOControl( string text )
		{
			byte content;

			// The match is exact and case-sensitive, so surrounding whitespace in the XML text
			// fails. The byte values are stored in the Cbus fields as they stand.
			switch ( text )
			{
				case "BITBANG_RD":
					content = 12;
					break;
				case "BITBANG_WR":
					content = 11;
					break;
				case "CLK12":
					content = 8;
					break;
				case "CLK24":
					content = 7;
					break;
				case "CLK48":
					content = 6;
					break;
				case "CLK6":
					content = 9;
					break;
				case "IOMODE":
					content = 10;
					break;
				case "PWRON#":
					content = 1;
					break;
				case "RXLED#":
					content = 2;
					break;
				case "SLEEP":
					content = 5;
					break;
				case "TXDEN":
					content = 0;
					break;
				case "TXLED#":
					content = 3;
					break;
				case "TXRXLED":
					content = 4;
					break;
				default:
					throw new XmlException( "Unknown IO control value: " + text );
			}

			return content;
		}
	}
}
