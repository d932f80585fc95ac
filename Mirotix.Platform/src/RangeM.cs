/*
 * Inclusive decimal range, serialized to XML as a Range element with Start and End attributes,
 * with equality by both ends.
 */
using System;

namespace Mirotix.Platform
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot("Range")]
    public class RangeM
    {
        public static RangeM Empty = new RangeM();

        private decimal m_start;
        private decimal m_end;

        public RangeM()
        {
        }

        public RangeM(decimal start, decimal end)
        {
            m_start = start;
            m_end = end;
        }

        [System.Xml.Serialization.XmlAttribute("Start")]
        public decimal Start
        {
            get { return m_start; }
            set { m_start = value; }
        }

        [System.Xml.Serialization.XmlAttribute("End")]
        public decimal End
        {
            get { return m_end; }
            set { m_end = value; }
        }

        public bool IsEmpty
        {
            // A range whose ends are both zero counts as empty, so 0-0 contains nothing, not even
            // zero.
            get { return m_start == 0 && m_end == 0; }
        }

        public bool Contains(decimal value)
        {
            // Both ends are inclusive: 1-5 contains 1 and 5; when Start exceeds End, no value
            // matches.
            return (!IsEmpty && (value >= Start && value <= End));
        }

        public bool Contains(RangeM range)
        {
            // Checks only the argument's ends against this range, so an inverted argument such as
            // 4-2 inside 1-5 also counts as contained.
            return (!IsEmpty && Contains(range.Start) && Contains(range.End));
        }

        public override bool Equals(object obj)
        {
            return (obj is RangeM)
                && ((((RangeM)obj).Start == this.Start) && (((RangeM)obj).End == this.End));
        }//end:Equals

        public override int GetHashCode()
        {
            return Start.GetHashCode() ^ (End.GetHashCode() * 31);
        }

        public override string ToString()
        {
            return Start + "-" + End;
        }
    }
}
