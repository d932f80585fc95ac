/*
 * Transport contract for the stream classes Client picks by type: opening, accepting, closing, and
 * raw byte-range reads and writes, plus Closed and DataReceived events that subclasses raise
 * through the protected helpers.
 */
using System;

namespace DrasaTec.PDU_1
{
	internal abstract class Stream
	{
		public abstract void Accept();
		public abstract void Open();
		public abstract bool IsOpen();
		public abstract void Close();

		public abstract int Read(byte[] buffer, int offset, int count);
		public abstract void Write(byte[] buffer, int offset, int count);

		#region Closed Event Handling

		public event EventHandler Closed;

		protected void OnClosed(EventArgs e)
		{
			// Local copy avoids invoking a handler list emptied on another thread after the null
			// check.
			var tmp = Closed;
			if (tmp != null)
			{
				tmp(this, e);
			}
		}

		#endregion Closed Event Handling

		#region DataReceived Event Handling

		public event EventHandler DataReceived;

		protected void OnDataReceived(EventArgs e)
		{
			var tmp = DataReceived;
			if (tmp != null)
			{
				tmp(this, e);
			}
		}

		#endregion DataReceived Event Handling
	}
}
