using System;
using System.Reflection;

namespace Mirotix.Platform
{
  /// <summary>
  /// Provides static methods and properties to get software version information, common to an executable's assembly.
  /// </summary>
  public class SoftwareInfo
  {
    /// <summary>
    /// Values are cached on first successful read and never refreshed.
    /// </summary>
    private static string title = null;
    private static string[] version = new string[2];
    private static string buildRevision = null;
    private static string company = null;

    static SoftwareInfo() {}

    /// <summary>
    /// Gets the software Title
    /// </summary>
    public static string Title
    {
      get
      {
        try
        {
          // Reads from the entry assembly; with no entry assembly or no title attribute the null
          // dereference is caught and an empty string returned, leaving the cache empty for a
          // retry.
          if (title == null) title = (Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute).Title;
          return (title);
        }
        catch (Exception) { return (""); }
      }
    }

    /// <summary>
    /// Gets a custom version string
    /// </summary>
    /// <param name="useBuildNumber">True to use the Build, rather than Minor version</param>
    public static string GetVersion(bool useBuildNumber)
    {
      try
      {
        // One cache for each value of useBuildNumber.
        int i = useBuildNumber ? 1 : 0;
        if (version[i] == null)
        {
          Version v = Assembly.GetEntryAssembly().GetName().Version;
          string text = string.Format("{0}.{1}", v.Major, v.Minor);
          if (useBuildNumber)
          {
            text += string.Format(".{0}", v.Build);
            if (v.Revision > 0)
            {
              text += string.Format(" Beta {0}", v.Revision);
            }
          }
          version[i] = text;
        }
        return (version[i]);
      }
      catch (Exception) { return (""); }
    }

    /// <summary>
    /// Gets the current build revision
    /// </summary>
    public static string BuildRevision
    {
      get
      {
        try
        {
          if (buildRevision == null)
          {
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            buildRevision = string.Format("{0}r{1}", v.Build, v.Revision);
          }
          return (buildRevision);
        }
        catch (Exception) { return (""); }
      }
    }

    /// <summary>
    /// Gets the Company
    /// </summary>
    public static string Company
    {
      get
      {
        try
        {
          if (company == null) company = (Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyCompanyAttribute)) as AssemblyCompanyAttribute).Company;
          return (company);
        }
        catch (Exception) { return (""); }
      }
    }

    /// <summary>
    /// Gets the Title and Version in one string
    /// </summary>
    /// <param name="useBuildNumber">True to use the Build, rather than Minor version</param>
    public static string GetText(bool useBuildNumber)
    {
      return (string.Format("Gardezo {0} {1}", Title, GetVersion(useBuildNumber)));
    }
  }
}
