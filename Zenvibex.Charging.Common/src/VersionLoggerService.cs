/*
 * Logs a block of version information for the running executable once at construction and, after
 * Start, again with the uptime on a timer with a one-day period. OS details are read once in the
 * constructor, and each falls back to "N/A" when it is missing or cannot be read. Components added
 * through AddComponent appear in every later report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common
{
  public class VersionLoggerService : IVersionLoggerService
  {
    
    private static readonly ILogger _log = LoggerFactory.CreateLogger();

    private readonly string _versionedExecutable;
    /// <summary>
    /// Taken at construction in UTC, so uptime counts from service creation, not from OS boot.
    /// </summary>
    private readonly DateTime _bootTime;

    private readonly AlignedTimer _timer;

    private readonly string _osImage = "N/A";
    private readonly string _osBuild = "N/A";
    private readonly string _osKernel = "N/A";

    /// <summary>
    /// Keyed by component name, so adding the same name again replaces its version.
    /// </summary>
    private readonly Dictionary<string, string> _components = new Dictionary<string, string>();

    public VersionLoggerService(string versionedExecutable)
    {
      _versionedExecutable = versionedExecutable;
      _bootTime = DateTime.UtcNow;
      
      try
      {
        var releaseInfo = OsRelease.Read();

        if (releaseInfo.Name != null)
        {
          // Name "X" with Version "1.2" gives "X 1.2"; a version without a name is ignored.
          _osImage = releaseInfo.Name;
          if (releaseInfo.Version != null)
            _osImage += " " + releaseInfo.Version;
        }

        if (releaseInfo.BuildId != null)
          _osBuild = releaseInfo.BuildId;

        if (releaseInfo.UtsSysName != null)
        {
          // Built from the UTS system name, release and version, each appended with a space only
          // when present.
          _osKernel = releaseInfo.UtsSysName;
          if (releaseInfo.UtsRelease != null)
            _osKernel += " " + releaseInfo.UtsRelease;
          if (releaseInfo.UtsVersion != null)
            _osKernel += " " + releaseInfo.UtsVersion;
        }
      }
      catch
      {
        _log.Warn("Cannot read OS release information");
      }

      // The timer is created here but starts only in Start; the constructor itself logs the
      // versions once right away.
      _timer = new AlignedTimer(OnTimerElapsed);
      LogVersions();
    }

    public void LogVersions()
    {
      _log.Info(GetVersions());
    }

    public string GetVersions()
    {
      var versions = new StringBuilder(1024).AppendLine("VERSIONS:");

      // The executable name must match exactly; an unknown name still gets the OS and component
      // lines after an error line.
      switch (_versionedExecutable)
      {
        case "Zenvibex.Charging.ChargePoint.Operations":
          versions.AppendLine("Operations version: " + Const.OneVersionToRuleThemAll);
          versions.AppendLine("Operations settings version: " + 9);
          versions.AppendLine("PowerManagement API level: " + 2);
          break;
        case "Zenvibex.Charging.PowerManagement.Service":
          versions.AppendLine("PowerManagement version: " + Const.OneVersionToRuleThemAll);
          versions.AppendLine("PowerManagement settings version: " + 7);
          versions.AppendLine("PowerManagement API level: " + 2);
          break;
        case "Zenvibex.Charging.Gui.Presenter":
          versions.AppendLine("Presenter version: " + Const.OneVersionToRuleThemAll);
          break;
        default:
          versions.AppendLine("ERROR! Non-versioned executable: " + _versionedExecutable);
          break;
      }

      versions.AppendLine("OS image:  " + _osImage);
      versions.AppendLine("OS build:  " + _osBuild);
      versions.AppendLine("OS kernel: " + _osKernel);

      foreach (var (name, version) in _components)
      {  
        versions.AppendFormat("{0}: {1}", name, version).AppendLine();
      }
      
      return versions.ToString();
    }

    public void LogUptime()
    {
      _log.Info("Uptime: {0} (Since {1} UTC)", GetUptime(), _bootTime);
    }

    public TimeSpan GetUptime()
    {
      return DateTime.UtcNow - _bootTime;
    }

    public void AddComponent(string componentName, string version)
    {
      _components[componentName] = version;
      _log.Info("{0}: {1}", componentName, version);
    }

    public void Start()
    {
      // Fires with a one-day period once started.
      _timer.Start(TimeSpan.FromDays(1));
    }

    public void Stop()
    {
      _timer.Stop();
    }

    private void OnTimerElapsed(DateTime time)
    {
      // Exceptions are logged here instead of being passed to the timer.
      try
      {
        LogUptime();
        LogVersions();
      }
      catch (Exception e)
      {
        _log.Error(e, "");
      }
    }
  }
}
