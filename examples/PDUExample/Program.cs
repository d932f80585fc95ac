// Scans for PDUs, connects to the one named on the command line, prints its status, sets a
// port's target current, saves and disconnects.
using System;
using System.Threading;
using DrasaTec.PDU_1;
using Gardezo.PDUCore;

namespace PDUExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the name is tried as a USB serial. A name that is a listed port,
            // such as COM3, would be opened as a serial port.
            string device = args.Length > 0 ? args[0] : "PDU00001";
            var manager = new PDUManager();
            manager.DeviceDetection += (sender, devices) => Console.WriteLine("USB devices: {0}", string.Join(", ", devices));
            manager.COMDevicesChanged += (sender, ports) => Console.WriteLine("Serial ports: {0}", string.Join(", ", ports));
            manager.Opened += (sender, version) => Console.WriteLine("Opened, remote version {0}", version);
            // Lets Main wait for the Closed handler after Disconnect. WaitOne gives up after 5000
            // ms, and the exit code is 0 either way.
            var closed = new ManualResetEvent(false);
            manager.Closed += (sender, message, e) => { Console.WriteLine("Closed: {0}", message); closed.Set(); };
            // Reports both lists at once on this thread, then keeps polling every 2000 ms on a
            // timer for the rest of the run.
            manager.DeviceScan();

            // A failed connection throws here, and the program ends with an unhandled exception.
            manager.Connect(device);
            Console.WriteLine("Model {0}, serial {1}, ready {2}", manager.Model, manager.SerialNumber, manager.Info.Ready);
            Console.WriteLine("PSU states {0} {1}", manager.GetPsu(Psu.Psu1).State, manager.GetPsu(Psu.Psu2).State);
            // The loop relies on Port1 to Port6 being consecutive enum values.
            for (Port port = Port.Port1; port <= Port.Port6; port++)
                Console.WriteLine("{0}: {1}", port, manager.GetPort(port).State);
            Console.WriteLine("ADC {0}", string.Join(" ", manager.GetADCValues()));
            Console.WriteLine("PWM {0}", string.Join(" ", manager.GetPWMValues()));

            manager.GetPort(Port.Port1).TargetCurrent_mA = 750;
            Console.WriteLine("Port1 target current {0} mA, current {1}", manager.GetPort(Port.Port1).TargetCurrent_mA, manager.GetPort(Port.Port1).Current);
            manager.SaveToEEPROM();
            Console.WriteLine("Saved, config version {0}", manager.GetConfigVersion());

            manager.Disconnect();
            closed.WaitOne(5000);
            return 0;
        }
    }
}
