/*
 * Carries the reason for a closed connection and a flag marking it as an error, both fixed at
 * construction and exposed read-only.
 */
using System;

namespace DrasaTec.PDU_1
{
	public class ClosedEventArgs : EventArgs
	{
		private String message;
		private bool error;

		public ClosedEventArgs(String message, bool error)
		{
			this.message = message;
			this.error = error;
		}

		public bool Error
		{
			get
			{
				return this.error;
			}
		}

		public String Message
		{
			get
			{
				return this.message;
			}
		}
	}
}
