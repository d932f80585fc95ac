using System;

namespace DrasaTec.PDU_1
{
	/// <summary>
	/// Specific base class for DrasaTecExceptions.
	/// </summary>
	public class DrasaTecException : Exception
	{
		/// <summary>
		/// Possible DrasaTecException types.
		/// </summary>
		public enum ExceptionType : int
		{
			/// <summary>
			/// Codes are assigned by position starting at 0 and are sent as a byte, so inserting or
			/// reordering members changes the meaning on the wire.
			/// </summary>
			ArgumentOutOfRange,
			InvalidArgument,
			InvalidEnumValue,
			InvalidOperation,
			MemoryAccessFailed,
			OperationFailed,
			OperationTimedOut,
			SizeExceeded
		}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public DrasaTecException(ExceptionType type) : base(
			String.Format("DrasaTecException of type {0} was thrown.",
			type))
		{
			m_type = type;
		}

		/// <summary>
		/// Returns the message of the exception.
		/// </summary>
		/// <returns>The exception message string.</returns>
		public override string ToString()
		{
			// The text is built from the formatted message and the stack trace only. Unlike the
			// base ToString, it leaves out the exception class name.
			return Message + "\n" + StackTrace;
		}

		/// <summary>
		/// Returns the exception type.
		/// </summary>
		public ExceptionType Type
		{
			get { return m_type; }
		}

		private ExceptionType m_type;
	}
}
