using System;
using System.IO;
using System.Diagnostics;

namespace Mirotix.Platform
{
  /// <summary>
  /// The Logger class provides a central place to log information streamed to console or file.
  /// Each log message is timestamped to provide an indication of the time between log events.
  /// </summary>
  public class Logger
  {
    private StreamWriter m_stream = null;
    private bool m_enabled = false;

    /// <summary>
    /// Creates a disabled Logger, using Console.Out as the log output stream.
    /// </summary>
    public Logger() : this(null, false)
    {
      // does nothing
    }

    private Stopwatch m_stopwatch = new Stopwatch();
    /// <summary>
    /// Serialises writers across threads so a timestamp and its message stay on one line.
    /// </summary>
    private object m_lock = new object();  // lock to sync log output over multiple threads

    /// <summary>
    /// Creates a Logger with the optional output stream and enabled boolean.
    /// </summary>
    /// <param name="stream">Output stream to stream the logger to.  If null, is set to Console.Out</param>
    /// <param name="enabled">boolean if the logger is enabled or disabled</param>
    public Logger(StreamWriter stream, bool enabled)
    {
      m_stream = stream;
      m_enabled = enabled;      // the log may still be logged to, but will not get written to the stream

      // start the logger, which is used as a timestamp offset for each log entry
      m_stopwatch.Start();
    }


    /// <summary>
    /// The current output StreamWriter that this logger streams to.
    /// </summary>
    public StreamWriter Stream
    {
      get { return (m_stream); }
      set { m_stream = value; }
    }

    /// <summary>
    /// Is this logger active and logging
    /// </summary>
    public bool Enabled
    {
      get { return (m_enabled); }
      set { m_enabled = value; }
    }

    /// <summary>
    /// If the logger is enabled, will log to output using a timestamp offset from when the logger was first created
    /// </summary>
    /// <param name="format"></param>
    /// <param name="args"></param>
    public void Log(string format, params object[] args)
    {
      if (m_enabled)
      {
        // get timestamp
        TimeSpan t = m_stopwatch.Elapsed;        // return this before the write, so it is not effected by the write time.  This may also be less than other writes since writing may be cached
        // Falls back to Console.Out when no stream is set or the underlying stream is closed or
        // not writable, so a disposed writer doesn't stop logging.
        TextWriter stream = ((m_stream != null) && (m_stream.BaseStream != null) && (m_stream.BaseStream.CanWrite)) ? m_stream : Console.Out;
        lock (m_lock)
        {
          // Timestamp is minutes:seconds.milliseconds since construction; 75.25 seconds prints
          // "1:15.250". Minutes are not wrapped at an hour.
          stream.Write("{0:0}:{1:00}.{2:000}\t", (int)t.TotalMinutes, t.Seconds, t.Milliseconds);
          stream.WriteLine(format, args);
          // Flushed on every entry so lines survive a crash, at the cost of a write per call.
          stream.Flush();
        }
      }
    }
  }
}
