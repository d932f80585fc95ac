// Shows the FTDI configuration dialog over the attached devices.
using System;
using System.Windows.Forms;
using Gardezo.FTDISharp;

namespace FTDIConfigExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FTDIConfigForm());
            foreach (string serial in FTDIUtil.GetUSBDeviceList())
                Console.WriteLine(serial);
        }
    }
}
