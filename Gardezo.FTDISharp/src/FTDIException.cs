/*
 * Exception type thrown by FTDIUtil and FTUSB for device failures, optionally wrapping the cause.
 */
using System;

namespace Gardezo.FTDISharp
{
	class FTDIException : Exception
	{
		public FTDIException( string message )
			: base( message )
		{
		}

		public FTDIException( string message, Exception innerException )
			: base( message, innerException )
		{
		}
	}
}
