/*
 * Parses a semicolon-separated list of name=value pairs into a lookup and exposes typed getters
 * for it. An absent optional key returns the caller's default, and an absent required key throws
 * ArgumentException naming the key. The constructor does all the splitting once, and each getter
 * then only looks up and converts its own key, so a malformed value is detected only when that
 * getter is called. Every exception carries the parameter name "connectionString", so callers see
 * the fault attributed to the original string.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DrasaTec.PDU_1
{
    internal class ConnectionParameters
    {
        /// <summary>
        /// Keys and values are stored exactly as written, with no trimming, and looked up with the
        /// default case-sensitive comparer, so "baudrate" does not match "BaudRate".
        /// </summary>
        private Dictionary<string, string> m_dictionary;

        public ConnectionParameters(string connectionString)
        {
            m_dictionary = new Dictionary<string, string>();

            // Empty segments, such as the one after a trailing ';', split into a single token and
            // are dropped by the length check below.
            foreach (string pair in connectionString.Split(new char[] { ';' }))
            {
                // A segment with more than one '=' (e.g. "a=b=c" gives three tokens) or with none
                // is skipped without error.
                string[] tokens = pair.Split(new char[] { '=' });
                if (tokens.Length == 2)
                {
                    // Indexer assignment rather than Add, so a repeated key keeps its last value
                    // instead of throwing: "A=1;A=2" stores A=2.
                    m_dictionary[tokens[0]] = tokens[1];
                }
            }
        }

        public string GetString(string key, bool isOptional, string defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional)
                {
                    return defaultValue;
                }
                throw new ArgumentException(String.Format(
                    "Missing connection parameter: name='{0}', type=String", key), "connectionString");
            }
            return m_dictionary[key];
        }

        public int GetInt32(string key, bool isOptional, int defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional)
                {
                    return defaultValue;
                }
                throw new ArgumentException(String.Format(
                    "Missing connection parameter: name='{0}', type=Int32", key), "connectionString");
            }

            try
            {
                string value = m_dictionary[key];
                // Only a lowercase "0x" prefix selects hexadecimal: "0x1F" gives 31, while "0X1F"
                // goes to the decimal parse and is reported as malformed.
                if (value.StartsWith("0x"))
                {
                    // Base-16 conversion reads eight hex digits as a two's-complement value, so
                    // "0xFFFFFFFF" yields -1 rather than failing.
                    return Convert.ToInt32(value.Substring(2), 16);
                }
                else
                {
                    return Convert.ToInt32(value);
                }
            }
            catch (Exception e)
            {
                // Overflow, empty text and bad digits all land here and are rethrown with the
                // original exception as inner.
                throw new ArgumentException(String.Format(
                    "Malformed connection parameter: name='{0}', type=Int32, value='{1}'",
                    key, m_dictionary[key]), "connectionString", e);
            }
        }

        public bool GetBoolean(string key, bool isOptional, bool defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional)
                {
                    return defaultValue;
                }
                throw new ArgumentException(String.Format(
                    "Missing connection parameter: name='{0}', type=Boolean", key), "connectionString");
            }
            try
            {
                // Convert.ToBoolean accepts only "True" or "False" in any letter case; values such
                // as "1" or "yes" are reported as malformed.
                return Convert.ToBoolean(m_dictionary[key]);
            }
            catch (Exception e)
            {
                throw new ArgumentException(String.Format(
                    "Malformed connection parameter: name='{0}', type=Boolean, value='{1}'",
                    key, m_dictionary[key]), "connectionString", e);
            }
        }

        public IPAddress GetIPAddress(string key, bool isOptional, IPAddress defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional)
                {
                    return defaultValue;
                }
                throw new ArgumentException(String.Format(
                    "Missing connection parameter: name='{0}', type=HostNameOrAddress", key), "connectionString");
            }

            string hostNameOrAddress = m_dictionary[key];
            IPAddress ipAddress;
            // A literal IPv4 or IPv6 address is used directly with no DNS lookup.
            if (!IPAddress.TryParse(hostNameOrAddress, out ipAddress))
            {
                // Maybe this was a host name, let's try to resolve it.
                try
                {
                    IPAddress[] hostAddresses = Dns.GetHostAddresses(hostNameOrAddress);
                    if (hostAddresses.Length == 0)
                    {
                        // This throw sits inside the try, so the catch below rewraps it; callers
                        // get the same message with this exception as inner.
                        throw new ArgumentException(String.Format(
                            "Unable to resolve host parameter: name='{0}', type=HostNameOrAddress, value='{1}'",
                            key, m_dictionary[key]), "connectionString");
                    }
                    // When the name resolves to several addresses, only the first in the order the
                    // resolver returned them is used.
                    ipAddress = hostAddresses[0];
                }
                catch (Exception e)
                {
                    throw new ArgumentException(String.Format(
                        "Unable to resolve host parameter: name='{0}', type=HostNameOrAddress, value='{1}'",
                        key, m_dictionary[key]), "connectionString", e);
                }
            }
            return ipAddress;
        }
    }
}
