using System;
using System.Threading;
using Xunit;

// The stand-in devices share loopback ports and one environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Lays stand-in FTDI cables and starts the PDU stand-in on their far end.
    /// </summary>
    internal static class StandIns
    {
        private static int s_port = 51000 + (Environment.TickCount & 0xFFF) * 2;

        public static int NextPort()
        {
            return Interlocked.Add(ref s_port, 2);
        }

        /// <summary>
        /// Attaches one cable: "PDU&lt;n&gt;" on this end, "SIM&lt;n&gt;" on the other, plus any
        /// extra devices given as "serial=port:peer".
        /// </summary>
        public static string Cable(out string simSerial, string extra = "")
        {
            int port = NextPort();
            string pdu = "PDU" + port;
            simSerial = "SIM" + port;
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES",
                string.Format("{0}={1}:{2};{3}={2}:{1};{4}", pdu, port, port + 1, simSerial, extra));
            return pdu;
        }

        /// <summary>
        /// Starts the PDU stand-in accepting on the connection string, on a thread of its own.
        /// </summary>
        public static PduSimulator.PduSimulator StartPdu(string connectionString)
        {
            var pdu = new PduSimulator.PduSimulator();
            new Thread(() => pdu.Accept(connectionString)) { IsBackground = true }.Start();
            Thread.Sleep(200);
            return pdu;
        }
    }
}
