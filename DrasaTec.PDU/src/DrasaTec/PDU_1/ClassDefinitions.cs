/*
 * Defines record types that fill themselves from `_Core` and write themselves back to it, field by
 * field, plus an exception that carries a byte. Every record's Read overwrites the current
 * instance and returns it, so calls chain as in `new LogTime().Read(_Core)`. Write emits the same
 * fields in the same order, so the two methods must stay mirrored or later fields are read out of
 * place. PsuFault and PortFault hand their timestamps to LogTime.
 */
using System;

namespace DrasaTec.PDU_1
{
	public class VersionException : Exception
	{
		/// <summary>
		/// Only exposed through the read-only Version property.
		/// </summary>
		byte m_version;
		public VersionException(String message, byte version) : base(message)
		{
			m_version = version;
		}

		public byte Version { get { return m_version; } }
	}

	public class Info
	{
		public bool Ready;
		/// <summary>
		/// The array lengths are fixed, and Read and Write loop exactly 6 and 2 times, so the
		/// record is the bool followed by 6 port bytes and then 2 PSU bytes.
		/// </summary>
		public readonly byte[] PortAlarms = new byte[6];
		public readonly byte[] PsuAlarms = new byte[2];

		internal Info Read(Core _Core)
		{
			Ready = _Core.ReadBool();

			for (int i = 0; i < 6; ++i)
			{
				PortAlarms[i] = _Core.ReadByte();
			}
			for (int i = 0; i < 2; ++i)
			{
				PsuAlarms[i] = _Core.ReadByte();
			}

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteBool(Ready);
			for (int i = 0; i < 6; ++i)
			{
				_Core.WriteByte(PortAlarms[i]);
			}
			for (int i = 0; i < 2; ++i)
			{
				_Core.WriteByte(PsuAlarms[i]);
			}
		}
	}

	
	public class FileData
	{
		/// <summary>
		/// All 240 bytes are always read and written, whatever DataLength holds; with DataLength
		/// 10, all 240 still pass through.
		/// </summary>
		public readonly byte[] Data = new byte[240];
		public uint DataLength;

		internal FileData Read(Core _Core)
		{
			// The length comes before the payload, and Write keeps that order.
			DataLength = _Core.ReadUInt32();
			for (int i = 0; i < 240; ++i)
			{
				Data[i] = _Core.ReadByte();
			}

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteUInt32(DataLength);
			for (int i = 0; i < 240; ++i)
			{
				_Core.WriteByte(Data[i]);
			}
		}
	}

	public class StartData
	{
		/// <summary>
		/// Same layout as FileData, but the payload is 8 bytes.
		/// </summary>
		public readonly byte[] Data = new byte[8];
		public uint DataLength;

		internal StartData Read(Core _Core)
		{
			DataLength = _Core.ReadUInt32();
			for (int i = 0; i < 8; ++i)
			{
				Data[i] = _Core.ReadByte();
			}

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteUInt32(DataLength);
			for (int i = 0; i < 8; ++i)
			{
				_Core.WriteByte(Data[i]);
			}
		}
	}

	public class EndData
	{
		public readonly byte[] Data = new byte[8];
		public uint DataLength;

		internal EndData Read(Core _Core)
		{
			DataLength = _Core.ReadUInt32();
			for (int i = 0; i < 8; ++i)
			{
				Data[i] = _Core.ReadByte();
			}

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteUInt32(DataLength);
			for (int i = 0; i < 8; ++i)
			{
				_Core.WriteByte(Data[i]);
			}
		}
	}

	public class LogTime
	{
		public ushort Days;
		public ushort Hours;
		public ushort Minutes;
		public ushort Seconds;

		internal LogTime Read(Core _Core)
		{
			// Order is Days, Hours, Minutes, Seconds, matching Write.
			Days = _Core.ReadUInt16();
			Hours = _Core.ReadUInt16();
			Minutes = _Core.ReadUInt16();
			Seconds = _Core.ReadUInt16();

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteUInt16( Days ) ;
			_Core.WriteUInt16( Hours ) ;
			_Core.WriteUInt16( Minutes ) ;
			_Core.WriteUInt16( Seconds ) ;
		}
	}

	public class PsuFault
	{
		public Psu psu;
		public PsuStates state;
		public LogTime faultTime;

		internal PsuFault Read(Core _Core)
		{
			// A plain cast, with no range check, so an undefined byte value is kept as it is.
			psu = (Psu)_Core.ReadByte();
			state = (PsuStates)_Core.ReadByte();
			faultTime = new LogTime().Read(_Core);

			return this;
		}

		internal void Write(Core _Core)
		{
			_Core.WriteByte((byte)psu);
			_Core.WriteByte((byte)state);
			// Requires faultTime to be set, by Read or by assignment, since a new PsuFault leaves
			// it null.
			faultTime.Write(_Core);
		}
	}

	public class PortFault
	{
		public Port port;
		public PortStates state;
		public LogTime faultTime;

		internal PortFault Read(Core _Core)
		{
			port = (Port)_Core.ReadByte();
			state = (PortStates)_Core.ReadByte();
			faultTime = new LogTime().Read(_Core);

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteByte((byte)port);
			_Core.WriteByte((byte)state);
			faultTime.Write(_Core);
		}
	}

	public class AdcScaling
	{
		public short offset;
		public ushort multiplier;
		public byte bitShift;

		internal AdcScaling Read(Core _Core)
		{
			// Order is offset, multiplier, bitShift, matching Write.
			offset = _Core.ReadInt16();
			multiplier = _Core.ReadUInt16();
			bitShift = _Core.ReadByte();

			return this;
		}
		internal void Write(Core _Core)
		{
			_Core.WriteInt16(offset);
			_Core.WriteUInt16(multiplier);
			_Core.WriteByte(bitShift);
		}
	}

	public class AdcSpeedSetting
	{
		public byte samc;
		public byte adcs;

		internal AdcSpeedSetting Read(Core _Core)
		{
			// samc is read before adcs, matching Write.
			samc = _Core.ReadByte();
			adcs = _Core.ReadByte();

			return this;
		}

		internal void Write(Core _Core)
		{
			_Core.WriteByte(samc);
			_Core.WriteByte(adcs);
		}
	}
}
