using PDU_1 = DrasaTec.PDU_1;

namespace Gardezo.PDUCore
{
    /// <summary>
    /// Encapsulates information about a PDU.
    /// </summary>
    public class PDUInfo
    {
        /// <summary>
        /// Gets whether or not the PDU up and running properly.
        /// </summary>
        public bool Ready;

        /// <summary>
        /// Gets the current port alarm states.
        /// </summary>
        public byte[] PortAlarms;

        /// <summary>
        /// Gets the current PSU alarm states.
        /// </summary>
        public byte[] PsuAlarms;

        /// <summary>
        /// The alarm arrays are shared with the given Info object, not copied.
        /// </summary>
        internal PDUInfo(PDU_1.Info info)
        {
            Ready = info.Ready;
            PortAlarms = info.PortAlarms;
            PsuAlarms = info.PsuAlarms;
        }
    }
}
