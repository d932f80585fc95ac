using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace Mirotix.Platform
{
	/// <summary>
	/// Hidden helper form receives WM_DEVICECHANGE and forwards it here; events are raised on
	/// thread pool threads, not the UI thread.
	/// </summary>
	public class USBDetector : Form
	{
        /// <summary>
        /// Unused by the message handler below, which never answers a query-remove request.
        /// </summary>
        private const int BROADCAST_QUERY_DENY = 0x424D5144;    // Return this value to deny a query.

        // Detects when a device is installed or removed.
        // The WParam parameter indicates what happened.
        // Detect WParam values.
        private const int WM_DEVICECHANGE = 0x0219;

        // WParam for this message: device or config change.
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        // WParam for this message: a device has been added.
        private const int DBT_DEVICEARRIVAL = 0x8000;

        // WParam for this message: a device is about to be removed.
        // Cancel this message by returning BROADCAST_QUERY_DENY.
        private const int DBT_DEVICEQUERYREMOVE = 0x8001;

        // WParam for this message: a device has been removed.
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        // lParam contains a pointer to a structure.
        // The dbch_devicetype parameter indicates what
        // type of structure this is.
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// Only the interface and port types are read below; every other type reports the name
        /// "Unknown".
        /// </summary>
        private const int DBT_DEVTYP_HANDLE = 6;
        private const int DBT_DEVTYP_OEM = 0;
        private const int DBT_DEVTYP_PORT = 3;
        private const int DBT_DEVTYP_VOLUME = 2;


        // Information about a device's interface.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// Sequential layout must match the native header so Marshal.PtrToStructure reads the
            /// name at the right offset.
            /// </summary>
            public Int32 dbcc_size;
            public Int32 dbcc_devicetype;
            public Int32 dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public String dbcc_name;
        };

        // Information about a device's handle.
        public struct DEV_BROADCAST_HANDLE
        {
            public Int32 dbch_size;
            public Int32 dbch_devicetype;
            public Int32 dbch_reserved;
            public IntPtr dbch_handle;
            public IntPtr dbch_hdevnotify;
            public Guid dbch_eventguid;
            public Int64 dbch_nameoffset;
            public Byte dbch_data;
            public Byte dbch_data1;
        };

        // Port device name
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_PORT
        {
            /// <summary>
            /// The device type sits at byte offset 4 here as in every broadcast header, which is
            /// why ReadInt32(LParam, 4) picks the structure.
            /// </summary>
            public Int32 dbcp_size;
            public Int32 dbcp_devicetype;
            public Int32 dbcp_reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public String dbcp_name;
        };

        public delegate void USBDetectorEventHandler(string name);

        /// <summary>
        /// Exists only to own a window handle so the system has somewhere to send device-change
        /// broadcasts.
        /// </summary>
        private class USBDetectorForm : Form
        {
            private USBDetector m_detector;

            public USBDetectorForm(USBDetector d)
            {
                m_detector = d;

                // Chrome is stripped so the window never shows in the taskbar or as a visible
                // frame.
                this.MinimizeBox = false;
                this.MaximizeBox = false;
                this.ShowInTaskbar = false;
                this.ShowIcon = false;
                this.FormBorderStyle = FormBorderStyle.None;

                this.Load += new EventHandler(this.Load_Form);
            }

            private void Load_Form(object sender, System.EventArgs e)
            {
                // Hidden on Load rather than before Show, because the handle must exist before
                // messages can arrive.
                this.Visible = false;
                this.Size = new System.Drawing.Size(5, 5);
            }

            // Override the WndProc method to watch for a message
            // whose ID is HID attach/detach message.
            protected override void WndProc(ref Message m)
            {
                // Let the parent process the message.
                base.WndProc(ref m);

                // Check for a notification message.
                if (m_detector != null)
                    m_detector.WndProc(ref m);
            }
        }

        #region Outboard Communications

        public event USBDetectorEventHandler DeviceAdded;

        public event USBDetectorEventHandler DeviceRemoved;

        public event EventHandler DevicesChanged;

        #endregion


        // Construct the object. Create the form to receive
        // notification messages.

        public USBDetector()
		{
			// Show creates the handle; without it no WM_DEVICECHANGE message would ever reach
			// WndProc.
			m_form = new USBDetectorForm(this);
			m_form.Show();
		}

		private USBDetectorForm m_form;

		// The hidden window goes with the detector.
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				m_form.Dispose();
			base.Dispose(disposing);
		}

		// Check WM_DEVICECHANGE messages for device arrival and device removal.
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_DEVICECHANGE)
			{
				switch (m.WParam.ToInt32())
				{
                    case DBT_DEVNODES_CHANGED:
                        // Handlers run on a pool thread so slow subscribers cannot block the
                        // window's message loop.
                        ThreadPool.QueueUserWorkItem(delegate (object state)
                        {
                            // The field is read once into a local so a concurrent unsubscribe
                            // between the null check and the call cannot cause a null call.
                            EventHandler handler = this.DevicesChanged;
                            if (handler != null)
                            {
                                handler(this, EventArgs.Empty);
                            }
                        });
                        break;
                    case DBT_DEVICEARRIVAL:     // Open device
				        string name = "";
				        // Offset 4 skips the size field to reach the device type, shared by every
				        // broadcast structure.
				        int type = Marshal.ReadInt32(m.LParam, 4);
				        if (type == DBT_DEVTYP_DEVICEINTERFACE)
				        {
					        DEV_BROADCAST_DEVICEINTERFACE bcd = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof (DEV_BROADCAST_DEVICEINTERFACE));
					        name = bcd.dbcc_name;
				        }
				        else if (type == DBT_DEVTYP_PORT)
				        {
					        DEV_BROADCAST_PORT bcd = (DEV_BROADCAST_PORT)Marshal.PtrToStructure(m.LParam, typeof (DEV_BROADCAST_PORT));
					        name = bcd.dbcp_name;
				        }
				        else
				        {
					        name = "Unknown";
				        }

                        // The name is captured by the closure, so it is already copied out of
                        // LParam before the message buffer is released.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
                        {
                            USBDetectorEventHandler handler = this.DeviceAdded;
                            if (handler != null)
                            {
                                handler(name);
                            }
                        }));
				        break;
			        // Mirrors the arrival branch; only the completed removal is reported, not the
			        // query.
			        case DBT_DEVICEREMOVECOMPLETE:	// Close device
				        string name2 = "";
				        int type2 = Marshal.ReadInt32(m.LParam, 4);
				        if (type2 == DBT_DEVTYP_DEVICEINTERFACE)
				        {
                            DEV_BROADCAST_DEVICEINTERFACE bcd = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof (DEV_BROADCAST_DEVICEINTERFACE));
					        name2 = bcd.dbcc_name;
				        }
				        else if (type2 == DBT_DEVTYP_PORT)
				        {
					        DEV_BROADCAST_PORT bcd = (DEV_BROADCAST_PORT)Marshal.PtrToStructure(m.LParam, typeof (DEV_BROADCAST_PORT));
					        name2 = bcd.dbcp_name;
				        }
				        else
				        {
					        name2 = "Unknown";
				        }

                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
                        {
                            USBDetectorEventHandler handler = this.DeviceRemoved;
				            if (handler != null)
				            {
                                handler(name2);
				            }
                         }));
				        break;
				}
			}
		}
	}
}
