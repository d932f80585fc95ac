using System.IO;
using System.IO.Compression;

namespace Mirotix.Platform
{
  /// <summary>
  /// Compresses a whole file in 32KiB chunks, raising CompressProgress with whole percentages; 100
  /// is always raised once the source is exhausted, so listeners can treat it as completion.
  /// </summary>
  public class GZip
  {
    public delegate void CompressProgressEventHandler(int progressPercentage);
    public event CompressProgressEventHandler CompressProgress;

    public GZip()
    {
    }

    //Compress file using GZip
    public void Compress(string srcFilename, string destFilename) 
    {
      using FileStream sourceFile = new FileStream(srcFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
      using GZipStream destFile = new GZipStream(new FileStream(destFilename, FileMode.Create, FileAccess.Write, FileShare.None), CompressionMode.Compress);

      byte[] buf = new byte[32768];  // 32KiB buffer
      int reportedPercentage = 0;

      do {
        int bytesRead = sourceFile.Read(buf, 0, buf.Length);
        if(bytesRead <= 0)
        { 
          // Finished compressing, inform listeners to complete
          RaiseCompressProgressEvent(100);
          break;
        }

        destFile.Write(buf, 0, bytesRead);
        // Percentage of the source read so far, not of compressed output; for a 100000 byte file
        // after 32768 bytes this is 32. An empty source never reaches this line, so there is no
        // division by zero.
        int percentage = (int)(sourceFile.Position * 100L / sourceFile.Length);

        // Only report an event if we have a new percentage
        if (reportedPercentage != percentage)
        {
          reportedPercentage = percentage;
          // Report progress to whoever is listening
          RaiseCompressProgressEvent(reportedPercentage);
        }
      } while (true);

      // The using declarations also close both streams when a read or write throws.
      sourceFile.Close();
      // Closing the GZipStream also closes the underlying destination FileStream and writes the
      // gzip trailer; without it the output is incomplete.
      destFile.Close();
    }

    // handle a compression progress event.
    private void RaiseCompressProgressEvent(int progressPercentage)
    {
      if (CompressProgress != null)
        CompressProgress(progressPercentage);
    }
  }
}
