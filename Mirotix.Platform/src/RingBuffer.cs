using System;

namespace Mirotix.Platform
{
    /// <summary>
    /// A first-in first-out buffer of items that grows when full, so nothing written is lost.
    /// Not thread-safe: the caller holds the lock.
    /// </summary>
    public class RingBuffer<T>
    {
        private T[] m_items = new T[4096];
        private int m_head;
        private int m_count;

        /// <summary>
        /// Appends count items from buffer, starting at offset.
        /// </summary>
        public void WriteFrom(T[] buffer, int offset, int count)
        {
            if (m_count + count > m_items.Length)
            {
                T[] items = new T[Math.Max(m_items.Length * 2, m_count + count)];
                int kept = m_count;
                ReadTo(items, 0, kept);
                m_items = items;
                m_head = 0;
                m_count = kept;
            }

            for (int i = 0; i < count; i++)
                m_items[(m_head + m_count + i) % m_items.Length] = buffer[offset + i];
            m_count += count;
        }

        /// <summary>
        /// Moves up to count of the oldest items into buffer, starting at offset.
        /// </summary>
        /// <returns>The number of items moved</returns>
        public int ReadTo(T[] buffer, int offset, int count)
        {
            int amount = Math.Min(count, m_count);
            for (int i = 0; i < amount; i++)
                buffer[offset + i] = m_items[(m_head + i) % m_items.Length];
            m_head = (m_head + amount) % m_items.Length;
            m_count -= amount;
            return amount;
        }

        /// <summary>
        /// Empties the buffer.
        /// </summary>
        public void Flush()
        {
            m_head = 0;
            m_count = 0;
        }
    }
}
