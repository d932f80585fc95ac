/*
 * Parses a semicolon-separated version string into four typed fields, and ToString writes them
 * back in the same order.
 */
using System;

namespace DrasaTec.PDU_1
{
	/// <summary>
	/// Version of one end of a connection, in the text form
	/// "core;protocolName;protocolVersion;softwareVersion", e.g. "2;PDU;1;1.0.0.0".
	/// </summary>
	public class VersionInfo
	{
		public VersionInfo(string versionString)
		{
			string[] parts = versionString.Split(';');
			// Only empty name or software fields are rejected here; an empty or non-numeric core
			// or protocol field fails in Parse below with FormatException, and a core above 255
			// with OverflowException.
			if (parts.Length != 4 || parts[1].Length == 0 || parts[3].Length == 0)
			{
				throw new FormatException(String.Format("Malformed version info '{0}'.", versionString));
			}
			CoreVersion = byte.Parse(parts[0]);
			ProtocolName = parts[1];
			ProtocolVersion = int.Parse(parts[2]);
			SoftwareVersion = parts[3];
		}

		public byte CoreVersion { get; private set; }
		public string ProtocolName { get; private set; }
		public int ProtocolVersion { get; private set; }
		public string SoftwareVersion { get; private set; }

		public override string ToString()
		{
			return String.Format("{0};{1};{2};{3}", CoreVersion, ProtocolName, ProtocolVersion, SoftwareVersion);
		}
	}
}
