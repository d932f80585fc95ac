/*
 * Holds a float interval with inclusive ends, which XmlSerializer writes as a Range element with
 * Start and End attributes. A range whose ends are both zero, including one made by the
 * parameterless constructor, counts as empty and contains nothing.
 */
using System;
using System.Xml.Serialization;

namespace Mirotix.Platform
{
    [Serializable]
    [XmlRoot("Range")]
    public class RangeF
    {
        private float m_start;
        private float m_end;

        /// <summary>
        /// Default parameterless constructor
        /// </summary>
        public RangeF()
        {
        }

        public RangeF(float start, float end)
        {
            m_start = start;
            m_end = end;
        }

        [XmlAttribute("Start")]
        public float Start
        {
            get
            {
                return m_start;
            }
            set
            {
                m_start = value;
            }
        }

        [XmlAttribute("End")]
        public float End
        {
            get
            {
                return m_end;
            }
            set
            {
                m_end = value;
            }
        }

        public bool IsEmpty
        {
            get
            {
                // Example: (0, 0) is empty, so Contains(0) is false for it; (-1, 0) is not empty.
                return Start == 0 && End == 0;
            }
        }
        public bool Contains(float value)
        {
            return !IsEmpty && value >= Start && value <= End;
        }

        public bool Contains(RangeF range)
        {
            // Only the argument's two ends are checked; an empty argument (0, 0) is contained in
            // any range spanning zero, such as (-1, 1).
            return !IsEmpty && Contains(range.Start) && Contains(range.End);
        }
        public override bool Equals(object obj)
        {
            return obj is RangeF && ((RangeF)obj).Start == Start && ((RangeF)obj).End == End;
        }

        public override int GetHashCode()
        {
            return Start.GetHashCode() ^ (End.GetHashCode() * 31);
        }

        public static RangeF Empty = new RangeF();

        public override string ToString()
        {
            return Start + "-" + End;
        }
    }
}
