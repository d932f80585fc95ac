using System;

namespace DrasaTec.PDU_1
{
	/// <summary>
	/// The connection is closed or could not be made.
	/// </summary>
	public class ConnectionException : Exception
	{
		public ConnectionException(String message) : base(message)
		{
		}
	}
}
