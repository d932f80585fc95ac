/*
 * Connects to a PDU device through a PDUManager, polls its status, and edits its supply, port and
 * shared parameters from a WPF window. Manager events and a thread-pool timer arrive off the UI
 * thread, so each handler that touches controls re-posts itself through the Dispatcher first. Each
 * timer tick gathers a status snapshot from the manager and hands it to OnGUIUpdate, which fills
 * the labels and sets which editors are enabled. Edits go through SetParam or the manager's
 * all-ports setters, then UpdateValue reads the value back from the device. Many paths run only
 * while the status label reads exactly "Ready".
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Gardezo.PDUTerminal
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Polling period while connected. UpdateConnectionStatus(true) starts the timer with this
        /// period, so the status labels refresh about once a second.
        /// </summary>
        internal const int UPDATE_INTERVAL_MS = 1000;
        /// <summary>
        /// Polling period during a firmware download, set in button1_Click. It is five times the
        /// normal period, so the device is queried far less often while the image is sent.
        /// </summary>
        internal const int SLOW_UPDATE_INTERVAL_MS = 5000;
        /// <summary>
        /// Thread-pool timer whose callback is OnUpdateTimer, so every tick runs off the UI thread.
        /// Change starts it in UpdateConnectionStatus and button1_Click, and Change with Infinite
        /// parks it again.
        /// </summary>
        internal System.Threading.Timer UpdateTimer;
        /// <summary>
        /// Set true at the start of OnGUIUpdate's body and set false only after every control has
        /// been filled. An exception part way through leaves it true.
        /// </summary>
        private bool m_guiUpdating = true;
        private bool m_userControl = true;
        /// <summary>
        /// Created in Window_ContentRendered and null until then. This is why the checkbox
        /// handlers, the PWM editor handlers and Window_Closing test it before use.
        /// </summary>
        private Gardezo.PDUCore.PDUManager m_pduManager;
        private bool m_closing = false;
        /// <summary>
        /// Delegate types that match the handlers below. They are used only to re-post a call onto
        /// the UI thread through Dispatcher.BeginInvoke with the same arguments.
        /// </summary>
        private delegate void OnProgressUpdateEventHandler(object sender, double progress);
        private delegate void OnCalProgressUpdateEventHandler(object sender, double progress);
        private delegate void OnGUIUpdateEventHandler(object sender, Gardezo.PDUCore.PDUInfo inf, string partNum, string serialNumber, short[] adcVals, ushort[] pwmVals, List<DrasaTec.PDU_1.PsuStates> psuStateVals, List<DrasaTec.PDU_1.PortStates> portStateVals, ushort configVersion, TimeSpan fanTime, TimeSpan pduTime, DrasaTec.PDU_1.PsuFault psuFault, DrasaTec.PDU_1.PortFault portFault);
        /// <summary>
        /// Non-null from the start of a firmware download until OnClosed joins and clears it. While
        /// it is set, OnGUIUpdate shows "Downloading" instead of "Ready", which also blocks every
        /// handler that waits for "Ready".
        /// </summary>
        private System.Threading.Thread m_downloadThread;
        /// <summary>
        /// OnClosed joins and clears this thread in the same way as the download thread before it
        /// resets the window.
        /// </summary>
        private System.Threading.Thread m_calibrateThread;
        private DateTime m_pduOnTime = new DateTime();
        private DateTime m_fanOnTime = new DateTime();
        /// <summary>
        /// Latest ADC array, stored by OnUpdateTimer on the timer thread on each tick that reaches
        /// the manager.
        /// </summary>
        private short[] m_adcVals;
        /// <summary>
        /// Firmware path chosen in button1_Click and read by Download on the worker thread. It is
        /// written before the thread starts, so the worker sees the chosen path.
        /// </summary>
        private String m_fileName;
        /// <summary>
        /// Alarm settings of each of the six ports, read from the manager in Open and again on
        /// every GUI update. Only port 1's set drives checkboxes 4 to 13.
        /// </summary>
        private Gardezo.PDUCore.PDUPort.AlarmState alarmsport1;
        private Gardezo.PDUCore.PDUPort.AlarmState alarmsport2;
        private Gardezo.PDUCore.PDUPort.AlarmState alarmsport3;
        private Gardezo.PDUCore.PDUPort.AlarmState alarmsport4;
        private Gardezo.PDUCore.PDUPort.AlarmState alarmsport5;
        private Gardezo.PDUCore.PDUPort.AlarmState alarmsport6;

        public MainWindow()
        {
            // Named controls exist only after InitializeComponent has run, so every assignment to
            // a control below depends on this call coming first.
            this.InitializeComponent();

            Height = 632;

            Title = Title + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // The timer is built with no due time and then parked with Infinite, so no poll can
            // run before a device is opened or a download begins.
            UpdateTimer = new System.Threading.Timer(OnUpdateTimer);
            UpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);

            ///Setting the default value for device type
            cbo_psuSelect.ItemsSource = Enum.GetValues(typeof(DrasaTec.PDU_1.Psu));
            // AllPsus and Port.AllPorts are the defaults, so the Set buttons start out writing to every
            // supply and every port.
            cbo_psuSelect.SelectedItem = DrasaTec.PDU_1.Psu.AllPsus;

            // Each combo lists its enum's values in ascending numeric order. The handlers later
            // turn SelectedValue.ToString() back into the enum with TryParse, so the items must
            // stay enum values and not display strings.
            cbo_psuParamSelect.ItemsSource = Enum.GetValues(typeof(DrasaTec.PDU_1.PsuParam));
            cbo_psuParamSelect.SelectedIndex = 0;

            cbo_portSelect.ItemsSource = Enum.GetValues(typeof(DrasaTec.PDU_1.Port));
            cbo_portSelect.SelectedItem = DrasaTec.PDU_1.Port.AllPorts;

            cbo_portParamSelect.ItemsSource = Enum.GetValues(typeof(DrasaTec.PDU_1.PortParam));
            cbo_portParamSelect.SelectedIndex = 0;

            cbo_commonParamSelect.ItemsSource = Enum.GetValues(typeof(DrasaTec.PDU_1.CommonParam));
            // Unlike the other selectors, the shared-parameter selector starts on
            // MajorFaultRetry_min rather than on index 0.
            cbo_commonParamSelect.SelectedItem = DrasaTec.PDU_1.CommonParam.MajorFaultRetry_min;

            // Hides every tab whose header text is not "Interface". Each header is cast to String,
            // so every header must be plain text for this loop to run.
            foreach (TabItem item in tabControl1.Items)
            {
                if ((String)item.Header != "Interface")
                {
                    item.Visibility = System.Windows.Visibility.Hidden;
                }
            }            
        }

        /// <summary>
        /// Fills the device list for the non-serial connection mode and does nothing while the
        /// serial checkbox is ticked. When it is raised off the UI thread, it posts itself with
        /// BeginInvoke and returns, and the posted call runs the body. An empty list disables
        /// Connect. Otherwise the combo is refilled in the given order and its first entry is
        /// selected, so Open has a name to read.
        /// </summary>
        private void OnDeviceDetection(object sender, List<String> devices)
        {
            if (Dispatcher.Thread.Equals(System.Threading.Thread.CurrentThread) == false)
            {
                Dispatcher.BeginInvoke(new Gardezo.PDUCore.PDU.DeviceDetectionHandler(OnDeviceDetection), new object[] { sender, devices });
                return;
            }

            if (m_connectViaSerialCB.IsChecked.Value == false)
            {
                m_deviceListCombo.Items.Clear();
                if (devices.Count > 0)
                {
                    btn_connect.IsEnabled = true;
                    foreach (String d in devices)
                    {
                        m_deviceListCombo.Items.Add(d);
                    }
                    m_deviceListCombo.SelectedIndex = 0;
                }
                else
                {
                    btn_connect.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Does the same refill as OnDeviceDetection, but only while the serial checkbox is ticked.
        /// The two checks are opposite, so a list from one source never replaces the list shown for
        /// the other mode.
        /// </summary>
        private void OnCOMDevicesChanged(Gardezo.PDUCore.PDU sender, List<String> devices)
        {
            if (Dispatcher.Thread.Equals(System.Threading.Thread.CurrentThread) == false)
            {
                Dispatcher.BeginInvoke(new Gardezo.PDUCore.PDU.COMDetectionHandler(OnCOMDevicesChanged), new object[] { sender, devices });
                return;
            }

            if (m_connectViaSerialCB.IsChecked.Value)
            {
                m_deviceListCombo.Items.Clear();
                if (devices.Count > 0)
                {
                    btn_connect.IsEnabled = true;
                    foreach (String d in devices)
                    {
                        m_deviceListCombo.Items.Add(d);
                    }
                    m_deviceListCombo.SelectedIndex = 0;
                }
                else
                {
                    btn_connect.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// The button's caption doubles as the connection state: OnOpened sets "Disconnect" and
        /// OnClosed sets "Connect". On disconnect the poll timer is parked first so no new tick
        /// starts during teardown. The window itself is reset later by OnClosed, not here.
        /// </summary>
        private void btn_connect_Click(object sender, RoutedEventArgs e)
        {
            if ((String)btn_connect.Content == "Connect")
            {
                m_readyLbl.Content = "Connecting...";
                Open();
            }
            else
            {
                UpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                m_pduManager.Disconnect();
            }
        }

        private void lblFwVersion_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Lets the user pick a firmware file and sends it on a separate thread, so the window
        /// keeps responding. Polling switches to the slow interval at once (due time 0), and both
        /// tab controls are disabled so no parameter edit runs during the transfer. Cancelling the
        /// dialog changes nothing.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                m_fileName = dlg.FileName;
                UpdateTimer.Change(0, SLOW_UPDATE_INTERVAL_MS);
                tabControl1.IsEnabled = false;
                tabControl2.IsEnabled = false;
                m_readyLbl.Content = "Downloading firmware";
                m_downloadThread = new System.Threading.Thread(Download);
                m_downloadThread.Start();
            }
        }

        /// <summary>
        /// Runs on m_downloadThread. The device is disconnected whether the download succeeds or
        /// throws, so the user reconnects in both cases. The message boxes are shown from this
        /// worker thread.
        /// </summary>
        private void Download()
        {
            try
            {
                m_pduManager.Download(m_fileName);
                m_pduManager.Disconnect();
                MessageBox.Show("Firmware updated, please reconnect");
            }
            catch (Exception e)
            {
                m_pduManager.Disconnect();
                MessageBox.Show(e.Message, "Download Error");
            }
        }

        /// <summary>
        /// Connects to the port named by the selected combo entry, then fills the port-alarm
        /// checkboxes and the current editors from the manager's port objects. A null or empty
        /// selection does nothing. An exception during the connect or the filling shows a message
        /// and disconnects, so the window is not left connected with part of its values filled.
        /// </summary>
        private void Open()
        {
            String portName = (String)m_deviceListCombo.SelectedItem;
            if (String.IsNullOrEmpty(portName) == false)
            {
                try
                {
                    m_pduManager.Connect(portName);

                    // The six alarm sets are kept in fields, but only port 1's set is shown in
                    // checkboxes 4 to 13.
                    alarmsport1 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).Alarms;
                    alarmsport2 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port2).Alarms;
                    alarmsport3 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port3).Alarms;
                    alarmsport4 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port4).Alarms;
                    alarmsport5 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port5).Alarms;
                    alarmsport6 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port6).Alarms;

                    checkBox4.IsChecked = alarmsport1.CurrentHigh;
                    checkBox5.IsChecked = alarmsport1.CurrentLow;
                    checkBox6.IsChecked = alarmsport1.OverCurrent;
                    checkBox7.IsChecked = alarmsport1.ShortCircuit;
                    checkBox8.IsChecked = alarmsport1.TargetHigh;
                    checkBox9.IsChecked = alarmsport1.TargetLow;
                    checkBox10.IsChecked = alarmsport1.TargetShortCircuit;
                    checkBox11.IsChecked = alarmsport1.UnderVoltage;
                    checkBox12.IsChecked = alarmsport1.VoltageLow;
                    checkBox13.IsChecked = alarmsport1.VoltageOn;

                    // Editor 3 is the all-ports target-current editor and takes port 1's value.
                    // Editors 4 to 9 hold ports 1 to 6. Editors 10 to 16 and 17 to 23 follow the
                    // same layout for the minimum and maximum learn currents.
                    xamNumericEditor3.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).TargetCurrent_mA;
                    xamNumericEditor4.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).TargetCurrent_mA;
                    xamNumericEditor5.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port2).TargetCurrent_mA;
                    xamNumericEditor6.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port3).TargetCurrent_mA;
                    xamNumericEditor7.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port4).TargetCurrent_mA;
                    xamNumericEditor8.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port5).TargetCurrent_mA;
                    xamNumericEditor9.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port6).TargetCurrent_mA;

                    xamNumericEditor10.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).CustMinLearnCurrent_mA;
                    xamNumericEditor11.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).CustMinLearnCurrent_mA;
                    xamNumericEditor12.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port2).CustMinLearnCurrent_mA;
                    xamNumericEditor13.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port3).CustMinLearnCurrent_mA;
                    xamNumericEditor14.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port4).CustMinLearnCurrent_mA;
                    xamNumericEditor15.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port5).CustMinLearnCurrent_mA;
                    xamNumericEditor16.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port6).CustMinLearnCurrent_mA;

                    xamNumericEditor17.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).CustMaxLearnCurrent_mA;
                    xamNumericEditor18.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).CustMaxLearnCurrent_mA;
                    xamNumericEditor19.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port2).CustMaxLearnCurrent_mA;
                    xamNumericEditor20.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port3).CustMaxLearnCurrent_mA;
                    xamNumericEditor21.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port4).CustMaxLearnCurrent_mA;
                    xamNumericEditor22.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port5).CustMaxLearnCurrent_mA;
                    xamNumericEditor23.Value = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port6).CustMaxLearnCurrent_mA;

                    // Editor 24 holds the shared MajorFaultRetry_min value, which belongs to the
                    // manager and not to any port.
                    xamNumericEditor24.Value = m_pduManager.MajorFaultRetry_min;

                    // Marks each all-ports editor whose value, taken from port 1, differs from any
                    // port. Example: ports at 500, 450, 500, 500, 500, 500 mA give editor 3 the
                    // value 500 and a border of 2, because port 2 differs. With all six ports
                    // equal, the border is 0.
                    UpdateChangedIndicator(Convert.ToUInt16(xamNumericEditor3.Value), DrasaTec.PDU_1.Port.AllPorts, DrasaTec.PDU_1.PortParam.TargetCurrent_mA, xamNumericEditor3);
                    UpdateChangedIndicator(Convert.ToUInt16(xamNumericEditor10.Value), DrasaTec.PDU_1.Port.AllPorts, DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA, xamNumericEditor10);
                    UpdateChangedIndicator(Convert.ToUInt16(xamNumericEditor17.Value), DrasaTec.PDU_1.Port.AllPorts, DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA, xamNumericEditor17);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Connection failed: " + ex.Message, "Connection failed");
                    m_pduManager.Disconnect();
                }
            }
        }

        internal bool UserControlEnabled
        {
            set
            {
            }
        }

        /// <summary>
        /// While open, starts polling at once (due time 0) and then every UPDATE_INTERVAL_MS. While
        /// closed, parks the timer.
        /// </summary>
        private void UpdateConnectionStatus(bool opened)
        {
            if (opened)
            {
                UpdateTimer.Change(0, UPDATE_INTERVAL_MS);
            }
            else
            {
                UpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            UserControlEnabled = opened;
        }

        /// <summary>
        /// Runs when the manager reports the link closed. After moving to the UI thread, it waits
        /// for any download or calibration thread to end, so those threads finish before their
        /// fields are cleared and "Downloading" stops being shown. The controls then go back to
        /// their disconnected state and the device list is unlocked for a new choice. An exception
        /// passed in is only written to the console.
        /// </summary>
        private void OnClosed(object sender, String message, System.Exception e)
        {
            if (Dispatcher.Thread.Equals(System.Threading.Thread.CurrentThread) == false)
            {
                Dispatcher.BeginInvoke(new Gardezo.PDUCore.PDU.ClosedHandler(OnClosed), new object[] { sender, message, e });
                return;
            }

            if (m_downloadThread != null)
            {
                m_downloadThread.Join();
                m_downloadThread = null;
            }

            if (m_calibrateThread != null)
            {
                m_calibrateThread.Join();
                m_calibrateThread = null;
            }

            UpdateConnectionStatus(false);
            btn_connect.Content = "Connect";
            lblFwVersion.Content = " ";
            m_readyLbl.Content = "";
            m_serialNumberLbl.Content = " ";
            m_partNumberLbl.Content = " ";
            tabControl1.IsEnabled = false;
            tabControl2.IsEnabled = false;
            m_deviceListCombo.IsEnabled = true;
            m_connectViaSerialCB.IsEnabled = true;
            update_pb.Value = 0;

            if (e != null)
            {
                Console.WriteLine("Connection error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Prepares the window once the manager reports the link open. The poll timer starts first.
        /// Then the tabs are unlocked, the firmware label is filled, and each selector's current
        /// parameter is read from the device.
        /// </summary>
        private void OnOpened(object sender, String remoteVersion)
        {
            UpdateConnectionStatus(true);
            btn_connect.Content = "Disconnect";
            // Keeps only the text after the last semicolon, so "A;B;C" shows "C". With no
            // semicolon, LastIndexOf returns -1, the index becomes 0, and the whole string is
            // shown.
            int index = remoteVersion.LastIndexOf(";") + 1;
            lblFwVersion.Content = remoteVersion.Substring(index);
            tabControl1.IsEnabled = true;
            tabControl2.IsEnabled = true;
            m_deviceListCombo.IsEnabled = false;
            m_connectViaSerialCB.IsEnabled = false;
            // UpdateValue does nothing unless the status label reads "Ready", so it is set here
            // from the PDU as OnGUIUpdate would set it.
            m_readyLbl.Content = m_pduManager.Info.Ready ? "Ready" : "Busy";
            DrasaTec.PDU_1.Psu psuEnum;
            // If the text does not parse, TryParse leaves the enum at its zero value. AllPsus is also
            // mapped to the zero value, so a single supply is read even when the selection means
            // all supplies.
            Enum.TryParse(cbo_psuSelect.SelectedValue.ToString(), out psuEnum);
            if (psuEnum == (DrasaTec.PDU_1.Psu.AllPsus))
            {
                psuEnum = 0;
            }
            // The parameter selectors need no mapping, because each of their values names a single
            // parameter.
            DrasaTec.PDU_1.PsuParam psuParamEnum;
            Enum.TryParse(cbo_psuParamSelect.SelectedValue.ToString(), out psuParamEnum);
            UpdateValue(psuEnum, psuParamEnum, xne_psuParamValue);

            DrasaTec.PDU_1.Port portEnum;
            Enum.TryParse(cbo_portSelect.SelectedValue.ToString(), out portEnum);
            // Port.AllPorts is mapped to the enum's zero value, so a single port is read.
            if (portEnum == (DrasaTec.PDU_1.Port.AllPorts))
            {
                portEnum = 0;
            }
            DrasaTec.PDU_1.PortParam portParamEnum;
            Enum.TryParse(cbo_portParamSelect.SelectedValue.ToString(), out portParamEnum);
            UpdateValue(portEnum, portParamEnum, xne_portParamValue);

            // Shared parameters have no target selector, so only the parameter itself is parsed.
            DrasaTec.PDU_1.CommonParam commonParamEnum;
            Enum.TryParse(cbo_commonParamSelect.SelectedValue.ToString(), out commonParamEnum);
            UpdateValue(commonParamEnum, xne_commonParam);

            // Log times arrive as day, hour, minute and second fields. They are rebuilt as
            // TimeSpan values so they print in the constant "c" format; for example, 1 day 2 h 3
            // min 4 s prints as 1.02:03:04.
            DrasaTec.PDU_1.LogTime fanLog = m_pduManager.FanOnTime;
            DrasaTec.PDU_1.LogTime pduLog = m_pduManager.PDUOnTime;
            TimeSpan fanOnTime = new TimeSpan(fanLog.Days, fanLog.Hours, fanLog.Minutes, fanLog.Seconds);
            TimeSpan pduOnTime = new TimeSpan(pduLog.Days, pduLog.Hours, pduLog.Minutes, pduLog.Seconds);
            DrasaTec.PDU_1.PsuFault psuFaultLog = m_pduManager.LastPowerSupplyFault;
            TimeSpan psuOffTime = new TimeSpan(psuFaultLog.faultTime.Days, psuFaultLog.faultTime.Hours, psuFaultLog.faultTime.Minutes, psuFaultLog.faultTime.Seconds);

            // A last-fault record in state Enabled is treated as no fault logged.
            if (psuFaultLog.state == DrasaTec.PDU_1.PsuStates.Enabled)
            {
                lbl_lastPsuFault.Content = "None";
            }
            else
            {
                lbl_lastPsuFault.Content = psuOffTime.ToString(@"c") + " " + psuFaultLog.psu.ToString() + " " + psuFaultLog.state.ToString();
            }

            DrasaTec.PDU_1.PortFault portFaultLog = m_pduManager.LastPortFault;
            TimeSpan portOffTime = new TimeSpan(portFaultLog.faultTime.Days, portFaultLog.faultTime.Hours, portFaultLog.faultTime.Minutes, portFaultLog.faultTime.Seconds);

            // For ports, the marker that means no fault is state Startup, not Enabled as it is for
            // supplies.
            if (portFaultLog.state == DrasaTec.PDU_1.PortStates.Startup)
            {
                lbl_lastPortFault.Content = "None";
            }
            else
            {
                lbl_lastPortFault.Content = portOffTime.ToString(@"c") + " " + portFaultLog.port.ToString() + " " + portFaultLog.state.ToString();
            }
            lbl_fanOnTime.Content = fanOnTime.ToString(@"c");

            // Any mode other than Fixed is shown as Learning.
            if (m_pduManager.OperatingMode == DrasaTec.PDU_1.Modes.Fixed)
            {
                btn_Mode.Content = "MODE:= Fixed";

            }
            else
            {
                btn_Mode.Content = "MODE:= Learning";
            }

            DrasaTec.PDU_1.AdcScaling adcScaleFactor = m_pduManager.GetAdcScaleFactor(DrasaTec.PDU_1.AdcType.portVoltage);
            DrasaTec.PDU_1.AdcSpeedSetting adcSetting = m_pduManager.AdcRegisterSetting;
            ushort adcAverager = m_pduManager.AdcAveraging;

            // The conversion-speed fields adcs and samc and the averaging count are copied into
            // their editors, so btn_setSpeedSetting_Click and btn_setAvg_Click start from the
            // device's values.
            xam_adcs.Value = adcSetting.adcs;
            xam_samc.Value = adcSetting.samc;
            xam_avg.Value = adcAverager;

            // Clears any progress left over from an earlier firmware download.
            update_pb.Value = 0;
        }

        /// <summary>
        /// Called by the manager during a download. Passing the value through OnProgressUpdate
        /// moves the progress-bar write onto the UI thread, while the console line is written on
        /// the calling thread.
        /// </summary>
        private void OnDownloadProgress(object sender, double progress)
        {
            OnProgressUpdate(this, progress);
            Console.WriteLine("Progress={0}", progress);
        }

        /// <summary>
        /// Posts itself to the Dispatcher when called from another thread and returns. The posted
        /// call then writes the value to update_pb unchanged.
        /// </summary>
        private void OnProgressUpdate(object sender, double progress)
        {
            if (Dispatcher.Thread.Equals(System.Threading.Thread.CurrentThread) == false)
            {
                Dispatcher.BeginInvoke(new OnProgressUpdateEventHandler(OnProgressUpdate), new object[] { sender, progress });
                return;
            }

            update_pb.Value = progress;
        }

        /// <summary>
        /// Calibration progress is moved onto the UI thread in the same way as download progress,
        /// but it goes to calibrate_pb.
        /// </summary>
        private void OnCalibrationProgress(object sender, double progress)
        {
            OnCalProgressUpdate(this, progress);
        }

        private void OnCalProgressUpdate(object sender, double progress)
        {
            if (Dispatcher.Thread.Equals(System.Threading.Thread.CurrentThread) == false)
            {
                Dispatcher.BeginInvoke(new OnCalProgressUpdateEventHandler(OnCalProgressUpdate), new object[] { sender, progress });
                return;
            }

            calibrate_pb.Value = progress;
        }

        private void OnPDUError(Gardezo.PDUCore.PDU sender, String message, Exception e)
        {
            OnError(message, e);
        }

        /// <summary>
        /// Shows the message and the exception text together and writes both, with the stack trace,
        /// to the console. e.Message is read, so the exception passed in must not be null.
        /// </summary>
        internal void OnError(String message, Exception e)
        {
            MessageBox.Show(message + "\n" + e.Message);
            Console.WriteLine(message + "\n" + e.Message + "\n" + e.StackTrace);
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It reads the whole status snapshot from the
        /// manager here, off the UI thread, and passes it to OnGUIUpdate, which posts to the
        /// Dispatcher. An exception is written to the console, and the next tick tries again. A
        /// callback that runs longer than the interval can overlap the next one, because
        /// System.Threading.Timer does not wait for the previous call.
        /// </summary>
        private void OnUpdateTimer(object state)
        {
            try
            {
                // Nothing is read while the manager reports no open link, for example after a
                // finished download has disconnected during slow polling.
                if (m_pduManager.IsOpened)
                {
                    Gardezo.PDUCore.PDUInfo inf = m_pduManager.Info;
                    String model = m_pduManager.Model;
                    String serialNumber = m_pduManager.SerialNumber;
                    short[] adcVals = m_pduManager.GetADCValues();
                    m_adcVals = adcVals;
                    ushort[] pwmVals = m_pduManager.GetPWMValues();

                    List<DrasaTec.PDU_1.PsuStates> psuStateVals = new List<DrasaTec.PDU_1.PsuStates>();
                    List<DrasaTec.PDU_1.PortStates> portStateVals = new List<DrasaTec.PDU_1.PortStates>();

                    // The set handlers use AllPsus to mean every supply, so it is skipped here. The
                    // list holds one state per individual supply, in ascending enum value.
                    foreach (DrasaTec.PDU_1.Psu psu in Enum.GetValues(typeof(DrasaTec.PDU_1.Psu)))
                    {
                        if (psu == DrasaTec.PDU_1.Psu.AllPsus)
                            continue;

                        psuStateVals.Add(m_pduManager.GetPsu(psu).State);
                    }

                    // Port.AllPorts is skipped, so the list holds one state per individual port, in
                    // ascending enum value.
                    foreach (DrasaTec.PDU_1.Port port in Enum.GetValues(typeof(DrasaTec.PDU_1.Port)))
                    {
                        if (port == DrasaTec.PDU_1.Port.AllPorts)
                            continue;

                        portStateVals.Add(m_pduManager.GetPort(port).State);
                    }

                    // The config version is read once per tick and shown as a plain number in
                    // label91.
                    ushort configVersion = m_pduManager.GetConfigVersion();

                    // Log times are turned into TimeSpan values here, so OnGUIUpdate only has to
                    // format them.
                    DrasaTec.PDU_1.LogTime fanLog = m_pduManager.FanOnTime;
                    DrasaTec.PDU_1.LogTime pduLog = m_pduManager.PDUOnTime;
                    TimeSpan fanOnTime = new TimeSpan(fanLog.Days, fanLog.Hours, fanLog.Minutes, fanLog.Seconds);
                    TimeSpan pduOnTime = new TimeSpan(pduLog.Days, pduLog.Hours, pduLog.Minutes, pduLog.Seconds);
                    DrasaTec.PDU_1.PsuFault psuFaultLog = m_pduManager.LastPowerSupplyFault;
                    DrasaTec.PDU_1.PortFault portFaultLog = m_pduManager.LastPortFault;

                    // The snapshot is passed as arguments. Apart from that, OnGUIUpdate reads only
                    // the port alarm sets from the manager itself.
                    OnGUIUpdate(this, inf, model, serialNumber, adcVals, pwmVals, psuStateVals, portStateVals, configVersion, fanOnTime, pduOnTime, psuFaultLog, portFaultLog);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
            }
        }
        /// <summary>
        /// Fills the status part of the window from one snapshot. When called from the timer
        /// thread, it posts itself with all thirteen arguments and returns, and the posted call
        /// does the work on the UI thread. The catch at the end swallows any failure, including an
        /// index outside the ADC, PWM or state arrays.
        /// </summary>
        private void OnGUIUpdate(object sender, Gardezo.PDUCore.PDUInfo inf, String model, String serialNumber, short[] adcVals, ushort[] pwmVals, List<DrasaTec.PDU_1.PsuStates> psuStateVals, List<DrasaTec.PDU_1.PortStates> portStateVals, ushort configVersion, TimeSpan fanTime, TimeSpan pduTime, DrasaTec.PDU_1.PsuFault psuFault, DrasaTec.PDU_1.PortFault portFault)
        {
            if (Dispatcher.Thread.Equals(System.Threading.Thread.CurrentThread) == false)
            {
                Dispatcher.BeginInvoke(new OnGUIUpdateEventHandler(OnGUIUpdate), new object[] { sender, inf, model, serialNumber, adcVals, pwmVals, psuStateVals, portStateVals, configVersion, fanTime, pduTime, psuFault, portFault });
                return;
            }

            try
            {
                m_guiUpdating = true;

                // checkBox3 chooses between the shared editors (3, 10 and 17), which write to
                // every port, and the eighteen per-port editors (4 to 9, 11 to 16 and 18 to 23).
                // Each update enables exactly one of the two groups.
                if (checkBox3 != null && checkBox3.IsChecked == true)
                {
                    xamNumericEditor3.IsEnabled = true;
                    xamNumericEditor10.IsEnabled = true;
                    xamNumericEditor17.IsEnabled = true;

                    xamNumericEditor4.IsEnabled = false;
                    xamNumericEditor5.IsEnabled = false;
                    xamNumericEditor6.IsEnabled = false;
                    xamNumericEditor7.IsEnabled = false;
                    xamNumericEditor8.IsEnabled = false;
                    xamNumericEditor9.IsEnabled = false;

                    xamNumericEditor11.IsEnabled = false;
                    xamNumericEditor12.IsEnabled = false;
                    xamNumericEditor13.IsEnabled = false;
                    xamNumericEditor14.IsEnabled = false;
                    xamNumericEditor15.IsEnabled = false;
                    xamNumericEditor16.IsEnabled = false;

                    xamNumericEditor18.IsEnabled = false;
                    xamNumericEditor19.IsEnabled = false;
                    xamNumericEditor20.IsEnabled = false;
                    xamNumericEditor21.IsEnabled = false;
                    xamNumericEditor22.IsEnabled = false;
                    xamNumericEditor23.IsEnabled = false;

                }
                else
                {
                    xamNumericEditor3.IsEnabled = false;
                    xamNumericEditor10.IsEnabled = false;
                    xamNumericEditor17.IsEnabled = false;

                    xamNumericEditor4.IsEnabled = true;
                    xamNumericEditor5.IsEnabled = true;
                    xamNumericEditor6.IsEnabled = true;
                    xamNumericEditor7.IsEnabled = true;
                    xamNumericEditor8.IsEnabled = true;
                    xamNumericEditor9.IsEnabled = true;

                    xamNumericEditor11.IsEnabled = true;
                    xamNumericEditor12.IsEnabled = true;
                    xamNumericEditor13.IsEnabled = true;
                    xamNumericEditor14.IsEnabled = true;
                    xamNumericEditor15.IsEnabled = true;
                    xamNumericEditor16.IsEnabled = true;

                    xamNumericEditor18.IsEnabled = true;
                    xamNumericEditor19.IsEnabled = true;
                    xamNumericEditor20.IsEnabled = true;
                    xamNumericEditor21.IsEnabled = true;
                    xamNumericEditor22.IsEnabled = true;
                    xamNumericEditor23.IsEnabled = true;
                }

                // The status text is the gate many handlers test. Only the exact string "Ready"
                // lets UpdateValue, the selection handlers and the KeyUp handlers talk to the
                // device, so "Downloading" and "Busy" both hold them back.
                if (inf.Ready)
                {
                    if (m_downloadThread != null)
                    {
                        m_readyLbl.Content = "Downloading";
                    }
                    else
                    {
                        m_readyLbl.Content = "Ready";
                    }
                }
                else
                {
                    m_readyLbl.Content = "Busy";
                }

                // The alarm labels are cleared and rebuilt on every update, so the names of alarms
                // that have cleared disappear.
                lbl_p1alarms.Content = "";
                lbl_p2alarms.Content = "";
                lbl_p3alarms.Content = "";
                lbl_p4alarms.Content = "";
                lbl_p5alarms.Content = "";
                lbl_p6alarms.Content = "";

                label67.Content = "";
                label68.Content = "";

                // Each port's alarm word is ANDed with every PortAlarms value, and the name of
                // each match is appended with a trailing semicolon. A word matching values A and
                // B, in enum order, shows "A;B;". A value of 0 never matches, because x & 0 is 0.
                // Indexes 0 to 5 of inf.PortAlarms go to lbl_p1alarms to lbl_p6alarms.
                foreach (DrasaTec.PDU_1.PortAlarms alarm in Enum.GetValues(typeof(DrasaTec.PDU_1.PortAlarms)))
                {
                    if ((inf.PortAlarms[0] & (int)alarm) != 0)
                    {
                        lbl_p1alarms.Content = lbl_p1alarms.Content + alarm.ToString() + ";";
                    }

                    if ((inf.PortAlarms[1] & (int)alarm) != 0)
                    {
                        lbl_p2alarms.Content = lbl_p2alarms.Content + alarm.ToString() + ";";
                    }

                    if ((inf.PortAlarms[2] & (int)alarm) != 0)
                    {
                        lbl_p3alarms.Content = lbl_p3alarms.Content + alarm.ToString() + ";";
                    }


                    if ((inf.PortAlarms[3] & (int)alarm) != 0)
                    {
                        lbl_p4alarms.Content = lbl_p4alarms.Content + alarm.ToString() + ";";
                    }

                    if ((inf.PortAlarms[4] & (int)alarm) != 0)
                    {
                        lbl_p5alarms.Content = lbl_p5alarms.Content + alarm.ToString() + ";";
                    }

                    if ((inf.PortAlarms[5] & (int)alarm) != 0)
                    {
                        lbl_p6alarms.Content = lbl_p6alarms.Content + alarm.ToString() + ";";
                    }
                }

                // The two supplies' alarm words are decoded the same way: index 0 goes to label67
                // and index 1 to label68.
                foreach (DrasaTec.PDU_1.PsuAlarms alarm in Enum.GetValues(typeof(DrasaTec.PDU_1.PsuAlarms)))
                {
                    if ((inf.PsuAlarms[0] & (int)alarm) != 0)
                    {
                        label67.Content = label67.Content + alarm.ToString() + ";";
                    }

                    if ((inf.PsuAlarms[1] & (int)alarm) != 0)
                    {
                        label68.Content = label68.Content + alarm.ToString() + ";";
                    }


                }

                // The model string from the manager is shown in the part-number label.
                m_partNumberLbl.Content = model;
                m_serialNumberLbl.Content = serialNumber;

                // Each port's raw ADC current count is picked by casting its ADCValues member to
                // an array index, so the array must reach the largest index used here.
                label79.Content = adcVals[(int)DrasaTec.PDU_1.ADCValues.Port1Cur].ToString();
                label80.Content = adcVals[(int)DrasaTec.PDU_1.ADCValues.Port2Cur].ToString();
                label81.Content = adcVals[(int)DrasaTec.PDU_1.ADCValues.Port3Cur].ToString();
                label82.Content = adcVals[(int)DrasaTec.PDU_1.ADCValues.Port4Cur].ToString();
                label83.Content = adcVals[(int)DrasaTec.PDU_1.ADCValues.Port5Cur].ToString();
                label85.Content = adcVals[(int)DrasaTec.PDU_1.ADCValues.Port6Cur].ToString();

                // pwmVals[0] goes with checkBox1 and xamNumericEditor2, which control Psu1.
                // pwmVals[1] goes with checkBox2 and xamNumericEditor1, which control Psu2.
                label23.Content = pwmVals[0].ToString();
                label24.Content = pwmVals[1].ToString();

                // With closed loop on, the duty editor mirrors the live PWM value and is locked.
                // With it off, the editor is enabled and keeps its current value, so a duty typed
                // by the user is not replaced by polling.
                if (checkBox1.IsChecked == true)
                {
                    xamNumericEditor2.Value = pwmVals[0];
                    xamNumericEditor2.IsEnabled = false;
                }
                else
                {
                    xamNumericEditor2.IsEnabled = true;
                }

                if (checkBox2.IsChecked == true)
                {
                    xamNumericEditor1.Value = pwmVals[1];
                    xamNumericEditor1.IsEnabled = false;
                }
                else
                {
                    xamNumericEditor1.IsEnabled = true;
                }

                // Entries 0 to 5 of the port list go to label69 to label74, and entries 0 and 1 of
                // the supply list go to label75 and label76. The order is the ascending enum order
                // used in OnUpdateTimer, with AllPorts and AllPsus left out.
                label69.Content = portStateVals[0].ToString();
                label70.Content = portStateVals[1].ToString();
                label71.Content = portStateVals[2].ToString();
                label72.Content = portStateVals[3].ToString();
                label73.Content = portStateVals[4].ToString();
                label74.Content = portStateVals[5].ToString();
                label75.Content = psuStateVals[0].ToString();
                label76.Content = psuStateVals[1].ToString();

                // The config version is converted to text with no formatting.
                label91.Content = configVersion.ToString();

                // The TimeSpans are rebuilt from their day, hour, minute and second parts, which
                // drops any fraction of a second before formatting with "c".
                TimeSpan fOnTime = new TimeSpan(fanTime.Days, fanTime.Hours, fanTime.Minutes, fanTime.Seconds);
                TimeSpan fPDUOnTime = new TimeSpan(pduTime.Days, pduTime.Hours, pduTime.Minutes, pduTime.Seconds);
                lbl_fanOnTime.Content = fOnTime.ToString(@"c");
                lbl_pduOnTime.Content = fPDUOnTime.ToString(@"c");

                // The alarm sets are read again on each update, so checkboxes 4 to 13 follow port
                // 1's current settings.
                alarmsport1 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port1).Alarms;
                alarmsport2 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port2).Alarms;
                alarmsport3 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port3).Alarms;
                alarmsport4 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port4).Alarms;
                alarmsport5 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port5).Alarms;
                alarmsport6 = m_pduManager.GetPort(DrasaTec.PDU_1.Port.Port6).Alarms;

                checkBox4.IsChecked = alarmsport1.CurrentHigh;
                checkBox5.IsChecked = alarmsport1.CurrentLow;
                checkBox6.IsChecked = alarmsport1.OverCurrent;
                checkBox7.IsChecked = alarmsport1.ShortCircuit;
                checkBox8.IsChecked = alarmsport1.TargetHigh;
                checkBox9.IsChecked = alarmsport1.TargetLow;
                checkBox10.IsChecked = alarmsport1.TargetShortCircuit;
                checkBox11.IsChecked = alarmsport1.UnderVoltage;
                checkBox12.IsChecked = alarmsport1.VoltageLow;
                checkBox13.IsChecked = alarmsport1.VoltageOn;

                // The last-fault labels use the same "None" markers as OnOpened: state Enabled for
                // supplies and state Startup for ports.
                TimeSpan psuOffTime = new TimeSpan(psuFault.faultTime.Days, psuFault.faultTime.Hours, psuFault.faultTime.Minutes, psuFault.faultTime.Seconds);

                if (psuFault.state == DrasaTec.PDU_1.PsuStates.Enabled)
                {
                    lbl_lastPsuFault.Content = "None";
                }
                else
                {
                    lbl_lastPsuFault.Content = psuOffTime.ToString(@"c") + " " + psuFault.psu.ToString() + " " + psuFault.state.ToString();
                }

                TimeSpan portOffTime = new TimeSpan(portFault.faultTime.Days, portFault.faultTime.Hours, portFault.faultTime.Minutes, portFault.faultTime.Seconds);

                if (portFault.state == DrasaTec.PDU_1.PortStates.Startup)
                {
                    lbl_lastPortFault.Content = "None";
                }
                else
                {
                    lbl_lastPortFault.Content = portOffTime.ToString(@"c") + " " + portFault.port.ToString() + " " + portFault.state.ToString();
                }
                // Reached only when every step above succeeded. An exception skips this line and
                // leaves the flag true.
                m_guiUpdating = false;
            }
            catch (Exception)
            {
                // Checked lbls and txts as empty due to after the GUI is closed
            }
        }

        /// <summary>
        /// Sets the closing flag and drops the connection. m_pduManager is still null if the window
        /// closes before ContentRendered created it.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_closing = true;
            if (m_pduManager != null)
            {
                m_pduManager.Disconnect();
            }
        }

        /// <summary>
        /// Returns the serial port names the system reports, copied into a new list that the caller
        /// may change freely.
        /// </summary>
        public List<String> GetPorts()
        {
            List<String> ports = new List<String>();

            ports.AddRange(SerialPort.GetPortNames());

            return ports;
        }

        /// <summary>
        /// Builds the manager after the window first renders, once the timer has been parked. All
        /// handlers are attached before DeviceScan, so any device list the scan reports reaches
        /// OnDeviceDetection or OnCOMDevicesChanged. If building or scanning throws, the error is
        /// shown and the window closes.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            UpdateConnectionStatus(false);
            try
            {

                m_pduManager = new Gardezo.PDUCore.PDUManager();
                m_pduManager.DeviceDetection += OnDeviceDetection;
                m_pduManager.COMDevicesChanged += OnCOMDevicesChanged;
                m_pduManager.Opened += OnOpened;
                m_pduManager.Closed += OnClosed;
                m_pduManager.Error += OnPDUError;
                m_pduManager.DownloadProgress += OnDownloadProgress;
                m_pduManager.CalibrationProgress += OnCalibrationProgress;
                m_pduManager.DeviceScan();
            }
            catch (Exception ex)
            {
                OnError("Failed to start application.", ex);
                Close();
            }
        }

        /// <summary>
        /// Keeps a field to digits. Any key whose name is a single non-digit character is swallowed
        /// by setting Handled. Digit keys convert to "0" to "9" and pass, and a letter key such as
        /// "A" is blocked. Keys with longer names, such as Back, Tab or Left, are let through, so
        /// editing and navigation still work.
        /// </summary>
        private void current0_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = new System.Windows.Input.KeyConverter().ConvertToString(e.Key);
            if (key != null && key.Length == 1)
                e.Handled = !Char.IsDigit(key[0]);
        }

        /// <summary>
        /// Same digit filter as current0_PreviewKeyDown; the six handlers differ only in name.
        /// </summary>
        private void current1_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = new System.Windows.Input.KeyConverter().ConvertToString(e.Key);
            if (key != null && key.Length == 1)
                e.Handled = !Char.IsDigit(key[0]);
        }

        private void current2_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = new System.Windows.Input.KeyConverter().ConvertToString(e.Key);
            if (key != null && key.Length == 1)
                e.Handled = !Char.IsDigit(key[0]);
        }

        private void current3_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = new System.Windows.Input.KeyConverter().ConvertToString(e.Key);
            if (key != null && key.Length == 1)
                e.Handled = !Char.IsDigit(key[0]);
        }

        private void current4_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = new System.Windows.Input.KeyConverter().ConvertToString(e.Key);
            if (key != null && key.Length == 1)
                e.Handled = !Char.IsDigit(key[0]);
        }

        private void current5_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = new System.Windows.Input.KeyConverter().ConvertToString(e.Key);
            if (key != null && key.Length == 1)
                e.Handled = !Char.IsDigit(key[0]);
        }

        private void calibratePWM_btn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Writes the chosen parameter to one supply, or to every supply when AllPsus is selected.
        /// Only the single-supply path reads the value back into the editor. The Save button turns
        /// red and enabled to show changes not yet saved to EEPROM.
        /// </summary>
        private void btn_setPsuParam_Click(object sender, RoutedEventArgs e)
        {
            DrasaTec.PDU_1.Psu psuEnum;
            Enum.TryParse(cbo_psuSelect.SelectedValue.ToString(), out psuEnum);

            DrasaTec.PDU_1.PsuParam psuParamEnum;
            Enum.TryParse(cbo_psuParamSelect.SelectedValue.ToString(), out psuParamEnum);

            // Convert.ToUInt16 rounds a fractional editor value to the nearest integer, with
            // halves going to the even number, so 2.5 becomes 2. It throws OverflowException for
            // values below 0 or above 65535.
            ushort paramValue = Convert.ToUInt16(xne_psuParamValue.Value);

            if (psuEnum == DrasaTec.PDU_1.Psu.AllPsus)
            {
                m_pduManager.SetAllPsusParameter(psuParamEnum, paramValue);
            }
            else
            {
                SetParam(psuEnum, psuParamEnum, paramValue);
                UpdateValue(psuEnum, psuParamEnum, xne_psuParamValue);
            }

            btn_saveConfig.Foreground = System.Windows.Media.Brushes.Red;
            btn_saveConfig.IsEnabled = true;
        }

        /// <summary>
        /// Writes the chosen parameter to one port, or to every port when AllPorts is selected. Only the
        /// single-port path reads the value back. The Save button is marked until the next save.
        /// </summary>
        private void btn_setPortParam_Click(object sender, RoutedEventArgs e)
        {
            DrasaTec.PDU_1.Port portEnum;
            Enum.TryParse(cbo_portSelect.SelectedValue.ToString(), out portEnum);

            DrasaTec.PDU_1.PortParam portParamEnum;
            Enum.TryParse(cbo_portParamSelect.SelectedValue.ToString(), out portParamEnum);

            // The same 0 to 65535 conversion applies here. The all-ports path writes without
            // reading back, so the editor keeps the typed value.
            ushort paramValue = Convert.ToUInt16(this.xne_portParamValue.Value);

            if (portEnum == DrasaTec.PDU_1.Port.AllPorts)
            {
                m_pduManager.SetAllPortsParameter(portParamEnum, paramValue);
            }
            else
            {
                SetParam(portEnum, portParamEnum, paramValue);
                UpdateValue(portEnum, portParamEnum, xne_portParamValue);
            }

            btn_saveConfig.Foreground = System.Windows.Media.Brushes.Red;
            btn_saveConfig.IsEnabled = true;
        }

        /// <summary>
        /// A selection change reads the newly chosen parameter only while the status reads "Ready",
        /// so nothing is sent while the link is closed or the device is busy.
        /// </summary>
        private void cbo_portParamSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                DrasaTec.PDU_1.Port portEnum;
                Enum.TryParse(cbo_portSelect.SelectedValue.ToString(), out portEnum);

                DrasaTec.PDU_1.PortParam portParamEnum;
                Enum.TryParse(cbo_portParamSelect.SelectedValue.ToString(), out portParamEnum);

                UpdateValue(portEnum, portParamEnum, xne_portParamValue);
            }
        }

        /// <summary>
        /// Changing the port keeps the chosen parameter and reads it for the new port. AllPorts is
        /// read through the zero-valued port inside UpdateValue.
        /// </summary>
        private void cbo_portSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                DrasaTec.PDU_1.Port portEnum;
                Enum.TryParse(cbo_portSelect.SelectedValue.ToString(), out portEnum);

                DrasaTec.PDU_1.PortParam portParamEnum;
                Enum.TryParse(cbo_portParamSelect.SelectedValue.ToString(), out portParamEnum);

                UpdateValue(portEnum, portParamEnum, xne_portParamValue);
            }
        }

        /// <summary>
        /// Changing the supply parameter reads the new parameter for the selected supply, under the
        /// same "Ready" gate.
        /// </summary>
        private void cbo_psuParamSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                DrasaTec.PDU_1.Psu psuEnum;
                Enum.TryParse(cbo_psuSelect.SelectedValue.ToString(), out psuEnum);

                DrasaTec.PDU_1.PsuParam psuParamEnum;
                Enum.TryParse(cbo_psuParamSelect.SelectedValue.ToString(), out psuParamEnum);

                UpdateValue(psuEnum, psuParamEnum, xne_psuParamValue);
            }
        }

        /// <summary>
        /// Changing the supply keeps the chosen parameter and reads it for the new supply. AllPsus
        /// is read through the zero-valued supply.
        /// </summary>
        private void cbo_psuSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                DrasaTec.PDU_1.Psu psuEnum;
                Enum.TryParse(cbo_psuSelect.SelectedValue.ToString(), out psuEnum);

                DrasaTec.PDU_1.PsuParam psuParamEnum;
                Enum.TryParse(cbo_psuParamSelect.SelectedValue.ToString(), out psuParamEnum);

                UpdateValue(psuEnum, psuParamEnum, xne_psuParamValue);
            }
        }

        /// <summary>
        /// Reads one parameter of one supply fresh from the device, then copies it into the editor.
        /// Nothing happens unless the status label reads "Ready". AllPsus, which the set handlers
        /// treat as every supply, is read through the enum's zero value, so the editor shows a
        /// single supply's setting. A parameter missing from the switch is refreshed but leaves the
        /// editor unchanged.
        /// </summary>
        private void UpdateValue(DrasaTec.PDU_1.Psu psu, DrasaTec.PDU_1.PsuParam param, Infragistics.Windows.Editors.XamNumericEditor editor)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                if (psu == DrasaTec.PDU_1.Psu.AllPsus)
                {
                    psu = 0;
                }

                m_pduManager.GetPsu(psu).RefreshFromPDU(param);
                // The cases list the same twenty-one parameters as the supply SetParam switch, so
                // every value that SetParam writes can be read back here.
                switch (param)
                {
                    case DrasaTec.PDU_1.PsuParam.Target_mV:
                        editor.Value = m_pduManager.GetPsu(psu).Target_mV;
                        break;
                    case DrasaTec.PDU_1.PsuParam.TargetTolerance_mV:
                        editor.Value = m_pduManager.GetPsu(psu).TargetTolerance_mV;
                        break;
                    case DrasaTec.PDU_1.PsuParam.TargetMin_mV:
                        editor.Value = m_pduManager.GetPsu(psu).TargetMin_mV;
                        break;
                    case DrasaTec.PDU_1.PsuParam.TargetMax_mV:
                        editor.Value = m_pduManager.GetPsu(psu).TargetMax_mV;
                        break;
                    case DrasaTec.PDU_1.PsuParam.PwmMin:
                        editor.Value = m_pduManager.GetPsu(psu).PwmMin;
                        break;
                    case DrasaTec.PDU_1.PsuParam.PwmMax:
                        editor.Value = m_pduManager.GetPsu(psu).PwmMax;
                        break;
                    case DrasaTec.PDU_1.PsuParam.VoltageSwUnder_mV:
                        editor.Value = m_pduManager.GetPsu(psu).VoltageSwUnder_mV;
                        break;
                    case DrasaTec.PDU_1.PsuParam.VoltageExcessive_mV:
                        editor.Value = m_pduManager.GetPsu(psu).VoltageExcessive_mV;
                        break;
                    case DrasaTec.PDU_1.PsuParam.FanOnTemp_0p1deg:
                        editor.Value = m_pduManager.GetPsu(psu).FanOnTemp_0p1deg;
                        break;
                    case DrasaTec.PDU_1.PsuParam.FanOffTemp_0p1deg:
                        editor.Value = m_pduManager.GetPsu(psu).FanOffTemp_0p1deg;
                        break;
                    case DrasaTec.PDU_1.PsuParam.MaxTemp_0p1deg:
                        editor.Value = m_pduManager.GetPsu(psu).MaxTemp_0p1deg;
                        break;
                    case DrasaTec.PDU_1.PsuParam.ShutdownTemp_0p1deg:
                        editor.Value = m_pduManager.GetPsu(psu).ShutdownTemp_0p1deg;
                        break;
                    case DrasaTec.PDU_1.PsuParam.ShutdownCurrent_mA:
                        editor.Value = m_pduManager.GetPsu(psu).ShutdownCurrent_mA;
                        break;
                    case DrasaTec.PDU_1.PsuParam.AlarmOnDelay_ms:
                        editor.Value = m_pduManager.GetPsu(psu).AlarmOnDelay_ms;
                        break;
                    case DrasaTec.PDU_1.PsuParam.AlarmOffDelay_ms:
                        editor.Value = m_pduManager.GetPsu(psu).AlarmOffDelay_ms;
                        break;
                    case DrasaTec.PDU_1.PsuParam.OvercurrentRetries:
                        editor.Value = m_pduManager.GetPsu(psu).OvercurrentRetries;
                        break;
                    case DrasaTec.PDU_1.PsuParam.OvercurrentTimeout_s:
                        editor.Value = m_pduManager.GetPsu(psu).OvercurrentTimeout_s;
                        break;
                    case DrasaTec.PDU_1.PsuParam.OverVoltageRetries:
                        editor.Value = m_pduManager.GetPsu(psu).OverVoltageRetries;
                        break;
                    case DrasaTec.PDU_1.PsuParam.OverVoltageTimeout_s:
                        editor.Value = m_pduManager.GetPsu(psu).OverVoltageTimeout_s;
                        break;
                    case DrasaTec.PDU_1.PsuParam.UnderVoltageRetries:
                        editor.Value = m_pduManager.GetPsu(psu).UnderVoltageRetries;
                        break;
                    case DrasaTec.PDU_1.PsuParam.UnderVoltageTimeout_s:
                        editor.Value = m_pduManager.GetPsu(psu).UnderVoltageTimeout_s;
                        break;

                }
            }
        }

        /// <summary>
        /// Reads one parameter of one port fresh from the device into the editor, under the same
        /// "Ready" rule. Port.AllPorts is read through the enum's zero value, so a single port's setting
        /// is shown.
        /// </summary>
        private void UpdateValue(DrasaTec.PDU_1.Port port, DrasaTec.PDU_1.PortParam param, Infragistics.Windows.Editors.XamNumericEditor editor)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                if (port == DrasaTec.PDU_1.Port.AllPorts)
                {
                    port = 0;
                }

                m_pduManager.GetPort(port).RefreshFromPDU(param);
                // The cases list the same twenty port parameters as the port SetParam switch. Any
                // other parameter refreshes the port object but leaves the editor as it was.
                switch (param)
                {
                    case DrasaTec.PDU_1.PortParam.TargetCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).TargetCurrent_mA;
                        break;
                    case DrasaTec.PDU_1.PortParam.NoLoadCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).NoLoadCurrent_mA;
                        break;

                    case DrasaTec.PDU_1.PortParam.ShutdownCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).ShutdownCurrent_mA;
                        break;

                    case DrasaTec.PDU_1.PortParam.MinLearnableCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).MinLearnableCurrent_mA;
                        break;

                    case DrasaTec.PDU_1.PortParam.MaxLearnableCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).MaxLearnableCurrent_mA;
                        break;
                    case DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).CustMinLearnCurrent_mA;
                        break;

                    case DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA:
                        editor.Value = m_pduManager.GetPort(port).CustMaxLearnCurrent_mA;
                        break;

                    case DrasaTec.PDU_1.PortParam.WindowHalfWidth_mA:
                        editor.Value = m_pduManager.GetPort(port).WindowHalfWidth_mA;
                        break;
                    case DrasaTec.PDU_1.PortParam.WindowHysterisis_mA:
                        editor.Value = m_pduManager.GetPort(port).WindowHysterisis_mA;
                        break;
                    case DrasaTec.PDU_1.PortParam.VoltageOkThreshold_mV:
                        editor.Value = m_pduManager.GetPort(port).VoltageOkThreshold_mV;
                        break;

                    case DrasaTec.PDU_1.PortParam.ShutdownVoltage_mV:
                        editor.Value = m_pduManager.GetPort(port).ShutdownVoltage_mV;
                        break;

                    case DrasaTec.PDU_1.PortParam.DisabledVoltage_mV:
                        editor.Value = m_pduManager.GetPort(port).DisabledVoltage_mV;
                        break;

                    case DrasaTec.PDU_1.PortParam.AlarmOnDelay_ms:
                        editor.Value = m_pduManager.GetPort(port).AlarmOnDelay_ms;
                        break;
                    case DrasaTec.PDU_1.PortParam.AlarmOffDelay_ms:
                        editor.Value = m_pduManager.GetPort(port).AlarmOffDelay_ms;
                        break;

                    case DrasaTec.PDU_1.PortParam.OvercurrentRetries:
                        editor.Value = m_pduManager.GetPort(port).OvercurrentRetries;
                        break;
                    case DrasaTec.PDU_1.PortParam.OvercurrentTimeout_s:
                        editor.Value = m_pduManager.GetPort(port).OvercurrentTimeout_s;
                        break;

                    case DrasaTec.PDU_1.PortParam.ShortCircuitRetries:
                        editor.Value = m_pduManager.GetPort(port).ShortCircuitRetries;
                        break;
                    case DrasaTec.PDU_1.PortParam.ShortCircuitTimeout_s:
                        editor.Value = m_pduManager.GetPort(port).ShortCircuitTimeout_s;
                        break;

                    case DrasaTec.PDU_1.PortParam.UnderVoltageRetries:
                        editor.Value = m_pduManager.GetPort(port).UnderVoltageRetries;
                        break;
                    case DrasaTec.PDU_1.PortParam.UnderVoltageTimeout_s:
                        editor.Value = m_pduManager.GetPort(port).UnderVoltageTimeout_s;
                        break;

                }
            }
        }

        /// <summary>
        /// Shared parameters belong to the manager itself, so there is no port or supply to pick.
        /// The manager refreshes the one parameter and the matching property is copied into the
        /// editor. It handles the same four parameters as the shared SetParam, under the same
        /// "Ready" gate.
        /// </summary>
        private void UpdateValue(DrasaTec.PDU_1.CommonParam param, Infragistics.Windows.Editors.XamNumericEditor editor)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                m_pduManager.RefreshFromPDU(param);
                switch (param)
                {
                    case DrasaTec.PDU_1.CommonParam.MajorFaultRetry_min:
                        editor.Value = m_pduManager.MajorFaultRetry_min;
                        break;
                    case DrasaTec.PDU_1.CommonParam.PortCheckTimeout_ms:
                        editor.Value = m_pduManager.PortCheckTimeout_ms;
                        break;
                    case DrasaTec.PDU_1.CommonParam.PortStartupDelay_ms:
                        editor.Value = m_pduManager.PortStartupDelay_ms;
                        break;
                    case DrasaTec.PDU_1.CommonParam.PsuCheckTimeout_ms:
                        editor.Value = m_pduManager.PsuCheckTimeout_ms;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the current settings to the device's EEPROM and clears the red unsaved marker
        /// that the Set buttons apply. The editor KeyUp paths save on their own through
        /// SetAndWriteParameter and never touch this marker.
        /// </summary>
        private void btn_saveConfig_Click(object sender, RoutedEventArgs e)
        {
            m_pduManager.SaveToEEPROM();
            btn_saveConfig.Foreground = System.Windows.Media.Brushes.Black;
            btn_saveConfig.IsEnabled = false;
        }

        private void cbo_commonParamSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((String)m_readyLbl.Content == "Ready")
            {
                DrasaTec.PDU_1.CommonParam commonParamEnum;
                Enum.TryParse(cbo_commonParamSelect.SelectedValue.ToString(), out commonParamEnum);
                UpdateValue(commonParamEnum, xne_commonParam);
            }
        }

        /// <summary>
        /// Writes one shared parameter, reads it back and marks the Save button. Nothing reaches
        /// EEPROM until btn_saveConfig_Click runs.
        /// </summary>
        private void btn_setCommonParam_Click(object sender, RoutedEventArgs e)
        {
            DrasaTec.PDU_1.CommonParam commonParamEnum;
            Enum.TryParse(cbo_commonParamSelect.SelectedValue.ToString(), out commonParamEnum);
            ushort paramValue = Convert.ToUInt16(xne_commonParam.Value);
            SetParam(commonParamEnum, paramValue);
            UpdateValue(commonParamEnum, xne_commonParam);
            btn_saveConfig.Foreground = System.Windows.Media.Brushes.Red;
            btn_saveConfig.IsEnabled = true;
        }

        /// <summary>
        /// Copies the box state to Psu1's closed-loop flag and locks the manual duty editor while
        /// closed loop is on. An indeterminate (null) state is skipped.
        /// </summary>
        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
            if (m_pduManager != null)
            {
                if (checkBox1.IsChecked != null)
                {
                    m_pduManager.GetPsu(DrasaTec.PDU_1.Psu.Psu1).PwmClosedLoop = checkBox1.IsChecked.Value;
                    xamNumericEditor2.IsEnabled = !(checkBox1.IsChecked.Value);
                }
            }
        }


        /// <summary>
        /// Does the same for Psu2 and xamNumericEditor1. IsChecked.Value is read directly, so the
        /// box must not be in the indeterminate state.
        /// </summary>
        private void checkBox2_Checked(object sender, RoutedEventArgs e)
        {
            if (m_pduManager != null)
            {
                m_pduManager.GetPsu(DrasaTec.PDU_1.Psu.Psu2).PwmClosedLoop = checkBox2.IsChecked.Value;
                if (checkBox2.IsChecked == true)
                {
                    xamNumericEditor1.IsEnabled = false;
                }
                else
                {
                    xamNumericEditor1.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Each value change in this editor is sent to Psu1 as its PWM duty, using the same 0 to
        /// 65535 conversion. Nothing is sent before the manager exists.
        /// </summary>
        private void xamNumericEditor2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (m_pduManager != null)
            {
                m_pduManager.GetPsu(DrasaTec.PDU_1.Psu.Psu1).PwmDuty = Convert.ToUInt16(xamNumericEditor2.Value);
            }
        }

        /// <summary>
        /// Each value change in this editor is sent to Psu2 as its PWM duty.
        /// </summary>
        private void xamNumericEditor1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (m_pduManager != null)
            {
                m_pduManager.GetPsu(DrasaTec.PDU_1.Psu.Psu2).PwmDuty = Convert.ToUInt16(xamNumericEditor1.Value);
            }
        }

        /// <summary>
        /// Builds a new speed setting from the two editors and writes it as one value.
        /// Convert.ToByte throws for values above 255, so adcs and samc must each fit in a byte.
        /// </summary>
        private void btn_setSpeedSetting_Click(object sender, RoutedEventArgs e)
        {
            DrasaTec.PDU_1.AdcSpeedSetting adcRegs = new DrasaTec.PDU_1.AdcSpeedSetting();

            adcRegs.adcs = Convert.ToByte(xam_adcs.Value);
            adcRegs.samc = Convert.ToByte(xam_samc.Value);

            m_pduManager.AdcRegisterSetting = adcRegs;
        }

        /// <summary>
        /// The averaging count is written straight to the manager, with no read-back.
        /// </summary>
        private void btn_setAvg_Click(object sender, RoutedEventArgs e)
        {
            m_pduManager.AdcAveraging = Convert.ToUInt16(xam_avg.Value);
        }

        /// <summary>
        /// Shows the manager's AdcTimeTaken value as it is, with no unit conversion.
        /// </summary>
        private void btn_getTimeTaken_Click(object sender, RoutedEventArgs e)
        {
            lbl_timeTaken.Content = m_pduManager.AdcTimeTaken;
        }

        /// <summary>
        /// Routes a PSU parameter to the matching property of that supply's object; parameters
        /// missing from the switch are ignored. AllPsus is not expanded here, because callers send it
        /// to SetAllPsusParameter first.
        /// </summary>
        private void SetParam(DrasaTec.PDU_1.Psu psu, DrasaTec.PDU_1.PsuParam psuParam, ushort paramValue)
        {
            switch (psuParam)
            {
                case DrasaTec.PDU_1.PsuParam.Target_mV:
                    m_pduManager.GetPsu(psu).Target_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.TargetTolerance_mV:
                    m_pduManager.GetPsu(psu).TargetTolerance_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.TargetMin_mV:
                    m_pduManager.GetPsu(psu).TargetMin_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.TargetMax_mV:
                    m_pduManager.GetPsu(psu).TargetMax_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.PwmMin:
                    m_pduManager.GetPsu(psu).PwmMin = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.PwmMax:
                    m_pduManager.GetPsu(psu).PwmMax = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.VoltageSwUnder_mV:
                    m_pduManager.GetPsu(psu).VoltageSwUnder_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.VoltageExcessive_mV:
                    m_pduManager.GetPsu(psu).VoltageExcessive_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.FanOnTemp_0p1deg:
                    m_pduManager.GetPsu(psu).FanOnTemp_0p1deg = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.FanOffTemp_0p1deg:
                    m_pduManager.GetPsu(psu).FanOffTemp_0p1deg = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.MaxTemp_0p1deg:
                    m_pduManager.GetPsu(psu).MaxTemp_0p1deg = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.ShutdownTemp_0p1deg:
                    m_pduManager.GetPsu(psu).ShutdownTemp_0p1deg = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.ShutdownCurrent_mA:
                    m_pduManager.GetPsu(psu).ShutdownCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.AlarmOnDelay_ms:
                    m_pduManager.GetPsu(psu).AlarmOnDelay_ms = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.AlarmOffDelay_ms:
                    m_pduManager.GetPsu(psu).AlarmOffDelay_ms = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.OvercurrentRetries:
                    m_pduManager.GetPsu(psu).OvercurrentRetries = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.OvercurrentTimeout_s:
                    m_pduManager.GetPsu(psu).OvercurrentTimeout_s = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.OverVoltageRetries:
                    m_pduManager.GetPsu(psu).OverVoltageRetries = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.OverVoltageTimeout_s:
                    m_pduManager.GetPsu(psu).OverVoltageTimeout_s = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.UnderVoltageRetries:
                    m_pduManager.GetPsu(psu).UnderVoltageRetries = paramValue;
                    break;
                case DrasaTec.PDU_1.PsuParam.UnderVoltageTimeout_s:
                    m_pduManager.GetPsu(psu).UnderVoltageTimeout_s = paramValue;
                    break;

            }
        }

        /// <summary>
        /// Routes a port parameter to the matching property of that port's object; parameters
        /// missing from the switch are ignored. Callers send Port.AllPorts to SetAllPortsParameter
        /// first.
        /// </summary>
        private void SetParam(DrasaTec.PDU_1.Port port, DrasaTec.PDU_1.PortParam portParam, ushort paramValue)
        {
            switch (portParam)
            {
                case DrasaTec.PDU_1.PortParam.TargetCurrent_mA:
                    m_pduManager.GetPort(port).TargetCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.NoLoadCurrent_mA:
                    m_pduManager.GetPort(port).NoLoadCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.ShutdownCurrent_mA:
                    m_pduManager.GetPort(port).ShutdownCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.MinLearnableCurrent_mA:
                    m_pduManager.GetPort(port).MinLearnableCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.MaxLearnableCurrent_mA:
                    m_pduManager.GetPort(port).MaxLearnableCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA:
                    m_pduManager.GetPort(port).CustMinLearnCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA:
                    m_pduManager.GetPort(port).CustMaxLearnCurrent_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.WindowHalfWidth_mA:
                    m_pduManager.GetPort(port).WindowHalfWidth_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.WindowHysterisis_mA:
                    m_pduManager.GetPort(port).WindowHysterisis_mA = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.VoltageOkThreshold_mV:
                    m_pduManager.GetPort(port).VoltageOkThreshold_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.ShutdownVoltage_mV:
                    m_pduManager.GetPort(port).ShutdownVoltage_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.DisabledVoltage_mV:
                    m_pduManager.GetPort(port).DisabledVoltage_mV = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.AlarmOnDelay_ms:
                    m_pduManager.GetPort(port).AlarmOnDelay_ms = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.AlarmOffDelay_ms:
                    m_pduManager.GetPort(port).AlarmOffDelay_ms = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.OvercurrentRetries:
                    m_pduManager.GetPort(port).OvercurrentRetries = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.OvercurrentTimeout_s:
                    m_pduManager.GetPort(port).OvercurrentTimeout_s = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.ShortCircuitRetries:
                    m_pduManager.GetPort(port).ShortCircuitRetries = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.ShortCircuitTimeout_s:
                    m_pduManager.GetPort(port).ShortCircuitTimeout_s = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.UnderVoltageRetries:
                    m_pduManager.GetPort(port).UnderVoltageRetries = paramValue;
                    break;
                case DrasaTec.PDU_1.PortParam.UnderVoltageTimeout_s:
                    m_pduManager.GetPort(port).UnderVoltageTimeout_s = paramValue;
                    break;

            }
        }

        /// <summary>
        /// Writes one shared parameter to the manager property of the same name. It handles the
        /// same four parameters as the shared UpdateValue and ignores any other.
        /// </summary>
        private void SetParam(DrasaTec.PDU_1.CommonParam commonParam, ushort paramValue)
        {
            switch (commonParam)
            {
                case DrasaTec.PDU_1.CommonParam.MajorFaultRetry_min:
                    m_pduManager.MajorFaultRetry_min = paramValue;
                    break;
                case DrasaTec.PDU_1.CommonParam.PortCheckTimeout_ms:
                    m_pduManager.PortCheckTimeout_ms = paramValue;
                    break;
                case DrasaTec.PDU_1.CommonParam.PortStartupDelay_ms:
                    m_pduManager.PortStartupDelay_ms = paramValue;
                    break;
                case DrasaTec.PDU_1.CommonParam.PsuCheckTimeout_ms:
                    m_pduManager.PsuCheckTimeout_ms = paramValue;
                    break;

            }
        }

        /// <summary>
        /// Port write-and-save step used by the editor KeyUp handlers. AllPorts goes to
        /// SetAllPortsParameter and a single port goes to SetParam. EEPROM is written at once, so
        /// these edits persist without the Save button.
        /// </summary>
        private void SetAndWriteParameter(DrasaTec.PDU_1.Port port, DrasaTec.PDU_1.PortParam param, ushort value)
        {
            if (port == DrasaTec.PDU_1.Port.AllPorts)
            {
                m_pduManager.SetAllPortsParameter(param, value);
            }
            else
            {
                SetParam(port, param, value);
            }
            m_pduManager.SaveToEEPROM();
        }

        /// <summary>
        /// AllPsus goes to SetAllPsusParameter and a single supply to SetParam; either way the change
        /// is saved to EEPROM at once.
        /// </summary>
        private void SetAndWriteParameter(DrasaTec.PDU_1.Psu psu, DrasaTec.PDU_1.PsuParam param, ushort value)
        {
            if (psu == DrasaTec.PDU_1.Psu.AllPsus)
            {
                m_pduManager.SetAllPsusParameter(param, value);
            }
            else
            {
                SetParam(psu, param, value);
            }
            m_pduManager.SaveToEEPROM();
        }

        /// <summary>
        /// Shared-parameter write through SetParam, saved to EEPROM straight away.
        /// </summary>
        private void SetAndWriteParameter(DrasaTec.PDU_1.CommonParam param, ushort value)
        {
            SetParam(param, value);
            m_pduManager.SaveToEEPROM();
        }

        /// <summary>
        /// Compares against the values held by the manager's port objects, which are the last ones
        /// read or written, not a fresh read from the device. For Port.AllPorts it returns true when any
        /// single port differs. With ports holding 500, 500, 500, 500, 500, 450 and a new value of
        /// 500, the result is true because the last port differs. Parameters other than the three
        /// in the switch always give false, so an editor bound to one of them would never write.
        /// </summary>
        private bool CheckChanged(ushort newValue, DrasaTec.PDU_1.Port port, DrasaTec.PDU_1.PortParam param)
        {
            switch (param)
            {
                case DrasaTec.PDU_1.PortParam.TargetCurrent_mA:
                    if (port == DrasaTec.PDU_1.Port.AllPorts)
                    {
                        // AllPorts itself is skipped. The loop returns at the first port that
                        // differs, so later ports are not checked.
                        foreach (DrasaTec.PDU_1.Port p in Enum.GetValues(typeof(DrasaTec.PDU_1.Port)))
                        {
                            if (p == DrasaTec.PDU_1.Port.AllPorts)
                                continue;

                            if (m_pduManager.GetPort(p).TargetCurrent_mA != newValue)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                    else
                    {
                        if (m_pduManager.GetPort(port).TargetCurrent_mA != newValue)
                        {
                            return true;
                        }
                        return false;
                    }
                case DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA:
                    if (port == DrasaTec.PDU_1.Port.AllPorts)
                    {
                        foreach (DrasaTec.PDU_1.Port p in Enum.GetValues(typeof(DrasaTec.PDU_1.Port)))
                        {
                            if (p == DrasaTec.PDU_1.Port.AllPorts)
                                continue;

                            if (m_pduManager.GetPort(p).CustMinLearnCurrent_mA != newValue)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                    else
                    {
                        if (m_pduManager.GetPort(port).CustMinLearnCurrent_mA != newValue)
                        {
                            return true;
                        }
                        return false;
                    }
                case DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA:
                    if (port == DrasaTec.PDU_1.Port.AllPorts)
                    {
                        foreach (DrasaTec.PDU_1.Port p in Enum.GetValues(typeof(DrasaTec.PDU_1.Port)))
                        {
                            if (p == DrasaTec.PDU_1.Port.AllPorts)
                                continue;

                            if (m_pduManager.GetPort(p).CustMaxLearnCurrent_mA != newValue)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                    else
                    {
                        if (m_pduManager.GetPort(port).CustMaxLearnCurrent_mA != newValue)
                        {
                            return true;
                        }
                        return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only MajorFaultRetry_min is compared; every other common parameter counts as unchanged.
        /// </summary>
        private bool CheckChanged(ushort newValue, DrasaTec.PDU_1.CommonParam param)
        {
            switch (param)
            {
                case DrasaTec.PDU_1.CommonParam.MajorFaultRetry_min:
                    if (m_pduManager.MajorFaultRetry_min != newValue)
                    {
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A border of 2 marks an editor whose value differs from the value held for its port, or
        /// from any port for Port.AllPorts; 0 means they match.
        /// </summary>
        private void UpdateChangedIndicator(ushort value, DrasaTec.PDU_1.Port port, DrasaTec.PDU_1.PortParam param, Infragistics.Windows.Editors.XamNumericEditor editor)
        {
            if (CheckChanged(value, port, param))
            {
                editor.BorderThickness = new System.Windows.Thickness(2);
            }
            else
            {
                editor.BorderThickness = new System.Windows.Thickness(0);
            }
        }

        /// <summary>
        /// Sets a border of 2 when MajorFaultRetry_min differs from the manager's held value, and 0
        /// otherwise. Every other shared parameter gets 0 through CheckChanged.
        /// </summary>
        private void UpdateChangedIndicator(ushort value, DrasaTec.PDU_1.CommonParam param, Infragistics.Windows.Editors.XamNumericEditor editor)
        {
            if (CheckChanged(value, param))
            {
                editor.BorderThickness = new System.Windows.Thickness(2);
            }
            else
            {
                editor.BorderThickness = new System.Windows.Thickness(0);
            }
        }

        /// <summary>
        /// Commits the all-ports target current. If every port already holds the typed value,
        /// nothing is written: with all ports at 500, typing 500 does nothing, while typing 600
        /// writes to all six and saves. Convert.ToUInt16 runs on every key release, before the key
        /// test.
        /// </summary>
        private void xamNumericEditor3_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.AllPorts;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            // The commit condition is Return being released, or Tab with IsDown set. Outside
            // "Ready", or when CheckChanged finds no difference, the key does nothing.
            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);

                        // Editors 4 to 9 show ports 1 to 6. Each UpdateValue reads its port again
                        // from the device, so the per-port fields show what was actually stored.
                        UpdateValue(DrasaTec.PDU_1.Port.Port1, param, xamNumericEditor4);
                        UpdateValue(DrasaTec.PDU_1.Port.Port2, param, xamNumericEditor5);
                        UpdateValue(DrasaTec.PDU_1.Port.Port3, param, xamNumericEditor6);
                        UpdateValue(DrasaTec.PDU_1.Port.Port4, param, xamNumericEditor7);
                        UpdateValue(DrasaTec.PDU_1.Port.Port5, param, xamNumericEditor8);
                        UpdateValue(DrasaTec.PDU_1.Port.Port6, param, xamNumericEditor9);

                        // The border is cleared directly here rather than through
                        // UpdateChangedIndicator.
                        editor.BorderThickness = new System.Windows.Thickness(0);

                    }
                }
            }
        }

        /// <summary>
        /// Losing focus only recalculates the border and writes nothing. A value that was typed but
        /// not committed keeps a border of 2 until it matches every port.
        /// </summary>
        private void xamNumericEditor3_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.AllPorts,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);

        }

        /// <summary>
        /// Commits port 1's target current, saves it, reads it back, then rechecks the all-ports
        /// editor 3. One port can make the ports disagree: with all at 500 and editor 3 showing
        /// 500, setting port 1 to 450 gives editor 3 a border of 2.
        /// </summary>
        private void xamNumericEditor4_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port1;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor3.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor3);
                    }
                }
            }
        }

        /// <summary>
        /// Marks editor 4 when its typed value differs from the value held for port 1.
        /// </summary>
        private void xamNumericEditor4_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port1,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);

        }

        /// <summary>
        /// Port 2 target current, committed through the same steps as xamNumericEditor4_KeyUp,
        /// including the recheck of editor 3.
        /// </summary>
        private void xamNumericEditor5_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port2;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor3.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor3);
                    }
                }
            }
        }

        /// <summary>
        /// Marks editor 5 against the value held for port 2.
        /// </summary>
        private void xamNumericEditor5_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port2,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);

        }

        /// <summary>
        /// Port 3 target current, committed through the same steps, with editor 3 rechecked
        /// afterwards.
        /// </summary>
        private void xamNumericEditor6_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port3;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor3.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor3);
                    }
                }
            }
        }

        private void xamNumericEditor6_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port3,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);

        }

        /// <summary>
        /// Port 4 target current. After the write and save, the shared editor's border follows
        /// whether the six ports still agree.
        /// </summary>
        private void xamNumericEditor7_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port4;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor3.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor3);
                    }
                }
            }
        }

        private void xamNumericEditor7_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port4,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);

        }

        /// <summary>
        /// Port 5 target current, committed and read back like the other per-port editors.
        /// </summary>
        private void xamNumericEditor8_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port5;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor3.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor3);
                    }
                }
            }
        }

        private void xamNumericEditor8_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port5,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);

        }

        /// <summary>
        /// Port 6 target current, the last per-port editor in the group of editors 4 to 9.
        /// </summary>
        private void xamNumericEditor9_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port6;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.TargetCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor3.Value),
                            DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor3);
                    }
                }
            }
        }

        private void xamNumericEditor9_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port6,
                 DrasaTec.PDU_1.PortParam.TargetCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Commits the all-ports minimum learn current with the same steps as
        /// xamNumericEditor3_KeyUp, then reads editors 11 to 16 again from ports 1 to 6.
        /// </summary>
        private void xamNumericEditor10_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.AllPorts;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);

                        UpdateValue(DrasaTec.PDU_1.Port.Port1, param, xamNumericEditor11);
                        UpdateValue(DrasaTec.PDU_1.Port.Port2, param, xamNumericEditor12);
                        UpdateValue(DrasaTec.PDU_1.Port.Port3, param, xamNumericEditor13);
                        UpdateValue(DrasaTec.PDU_1.Port.Port4, param, xamNumericEditor14);
                        UpdateValue(DrasaTec.PDU_1.Port.Port5, param, xamNumericEditor15);
                        UpdateValue(DrasaTec.PDU_1.Port.Port6, param, xamNumericEditor16);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                    }
                }
            }
        }

        /// <summary>
        /// Border check of the all-ports minimum learn current against every port, without writing.
        /// </summary>
        private void xamNumericEditor10_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.AllPorts,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Commits port 1's minimum learn current, then rechecks editor 10, the all-ports editor
        /// for this parameter, because one changed port can make the ports differ.
        /// </summary>
        private void xamNumericEditor11_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port1;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor10.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor10);

                    }
                }
            }
        }

        private void xamNumericEditor11_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port1,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 2 minimum learn current, following the same commit and recheck of editor 10.
        /// </summary>
        private void xamNumericEditor12_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port2;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor10.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor10);

                    }
                }
            }
        }

        private void xamNumericEditor12_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port2,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 3 minimum learn current, committed through the same steps.
        /// </summary>
        private void xamNumericEditor13_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port3;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor10.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor10);

                    }
                }
            }
        }

        private void xamNumericEditor13_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port3,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 4 minimum learn current, committed through the same steps.
        /// </summary>
        private void xamNumericEditor14_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port4;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor10.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor10);

                    }
                }
            }
        }

        private void xamNumericEditor14_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port4,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 5 minimum learn current, committed through the same steps.
        /// </summary>
        private void xamNumericEditor15_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port5;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor10.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor10);

                    }
                }
            }
        }

        private void xamNumericEditor15_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port5,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 6 minimum learn current, the last editor of the group 11 to 16.
        /// </summary>
        private void xamNumericEditor16_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port6;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor10.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor10);

                    }
                }
            }
        }

        private void xamNumericEditor16_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port6,
                 DrasaTec.PDU_1.PortParam.CustMinLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Commits the all-ports maximum learn current, then reads editors 18 to 23 again from
        /// ports 1 to 6, so the per-port fields show the stored values.
        /// </summary>
        private void xamNumericEditor17_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.AllPorts;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);

                        UpdateValue(DrasaTec.PDU_1.Port.Port1, param, xamNumericEditor18);
                        UpdateValue(DrasaTec.PDU_1.Port.Port2, param, xamNumericEditor19);
                        UpdateValue(DrasaTec.PDU_1.Port.Port3, param, xamNumericEditor20);
                        UpdateValue(DrasaTec.PDU_1.Port.Port4, param, xamNumericEditor21);
                        UpdateValue(DrasaTec.PDU_1.Port.Port5, param, xamNumericEditor22);
                        UpdateValue(DrasaTec.PDU_1.Port.Port6, param, xamNumericEditor23);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                    }
                }
            }
        }

        /// <summary>
        /// Border check of the all-ports maximum learn current against every port, without writing.
        /// </summary>
        private void xamNumericEditor17_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.AllPorts,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Commits port 1's maximum learn current, then rechecks the all-ports editor 17.
        /// </summary>
        private void xamNumericEditor18_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port1;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor17.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor17);
                    }
                }
            }
        }

        private void xamNumericEditor18_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port1,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 2 maximum learn current, committed with the same recheck of editor 17.
        /// </summary>
        private void xamNumericEditor19_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port2;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor17.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor17);
                    }
                }
            }
        }

        private void xamNumericEditor19_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port2,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 3 maximum learn current, committed through the same steps.
        /// </summary>
        private void xamNumericEditor20_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port3;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor17.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor17);
                    }
                }
            }
        }

        private void xamNumericEditor20_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port3,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 4 maximum learn current, committed through the same steps.
        /// </summary>
        private void xamNumericEditor21_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port4;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor17.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor17);
                    }
                }
            }
        }

        private void xamNumericEditor21_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port4,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 5 maximum learn current, committed through the same steps.
        /// </summary>
        private void xamNumericEditor22_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port5;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor17.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor17);
                    }
                }
            }
        }

        private void xamNumericEditor22_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port5,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Port 6 maximum learn current, the last editor of the group 18 to 23.
        /// </summary>
        private void xamNumericEditor23_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.Port port = DrasaTec.PDU_1.Port.Port6;
            DrasaTec.PDU_1.PortParam param = DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, port, param))
                    {
                        SetAndWriteParameter(port, param, value);
                        UpdateValue(port, param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                        UpdateChangedIndicator(
                                Convert.ToUInt16(xamNumericEditor17.Value),
                                DrasaTec.PDU_1.Port.AllPorts,
                               param,
                                xamNumericEditor17);
                    }
                }
            }
        }

        private void xamNumericEditor23_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.Port.Port6,
                 DrasaTec.PDU_1.PortParam.CustMaxLearnCurrent_mA,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }

        /// <summary>
        /// Commits MajorFaultRetry_min through the shared-parameter path. CheckChanged compares the
        /// value with the manager's held value, and the write is saved to EEPROM at once. There is
        /// no all-ports editor to recheck.
        /// </summary>
        private void xamNumericEditor24_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            DrasaTec.PDU_1.CommonParam param = DrasaTec.PDU_1.CommonParam.MajorFaultRetry_min;
            Infragistics.Windows.Editors.XamNumericEditor editor = (Infragistics.Windows.Editors.XamNumericEditor)e.Source;
            ushort value = Convert.ToUInt16(editor.Value);

            if ((e.Key == System.Windows.Input.Key.Return && e.IsUp) || (e.Key == System.Windows.Input.Key.Tab && e.IsDown))
            {
                if ((String)m_readyLbl.Content == "Ready")
                {
                    if (CheckChanged(value, param))
                    {
                        SetAndWriteParameter(param, value);
                        UpdateValue(param, editor);
                        editor.BorderThickness = new System.Windows.Thickness(0);

                    }
                }
            }
        }

        /// <summary>
        /// Border check of editor 24 against the manager's held MajorFaultRetry_min, without
        /// writing.
        /// </summary>
        private void xamNumericEditor24_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateChangedIndicator(
                Convert.ToUInt16(((Infragistics.Windows.Editors.XamNumericEditor)e.Source).Value),
                 DrasaTec.PDU_1.CommonParam.MajorFaultRetry_min,
                  (Infragistics.Windows.Editors.XamNumericEditor)e.Source);
        }



        /// <summary>
        /// Reads the current mode from the manager, so any mode other than Fixed switches to
        /// Fixed. The caption is set only here and in OnOpened.
        /// </summary>
        private void btn_Mode_Click(object sender, RoutedEventArgs e)
        {
            if (m_pduManager.OperatingMode == DrasaTec.PDU_1.Modes.Fixed)
            {
                m_pduManager.OperatingMode = DrasaTec.PDU_1.Modes.Learning;
                btn_Mode.Content = "MODE:= Learning";
            }
            else
            {
                m_pduManager.OperatingMode = DrasaTec.PDU_1.Modes.Fixed;
                btn_Mode.Content = "MODE:= Fixed";
            }
        }

        /// <summary>
        /// Switches the device list to serial ports by refilling the combo from GetPorts. Connect
        /// is enabled only when at least one port exists. The list has just been cleared, so
        /// SelectedIndex is -1 and the first entry is chosen.
        /// </summary>
        private void m_connectViaSerialCB_Checked(object sender, RoutedEventArgs e)
        {
            m_deviceListCombo.Items.Clear();
            List<String> ports = GetPorts();

            foreach (String p in ports)
            {
                m_deviceListCombo.Items.Add(p);
            }
            
            if(m_deviceListCombo.SelectedIndex < 0)
            {
                m_deviceListCombo.SelectedIndex = 0;
            }

            if (ports.Count > 0)
            {
                btn_connect.IsEnabled = true;
            }
            else
            {
                btn_connect.IsEnabled = false;
            }
        }

        /// <summary>
        /// Leaving serial mode disables Connect and empties the list. A new DeviceScan is started,
        /// and if it reports devices through DeviceDetection, OnDeviceDetection refills the list
        /// and enables Connect again.
        /// </summary>
        private void m_connectViaSerialCB_Unchecked(object sender, RoutedEventArgs e)
        {
            btn_connect.IsEnabled = false;
            m_deviceListCombo.Items.Clear();
            m_pduManager.DeviceScan();
        }
    }
}
