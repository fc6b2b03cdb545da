/*
 * Shows a window that gathers diagnostic files after a failure and posts them to a web endpoint.
 * The constructor finds the settings file, and SelectMode either picks a report mode from the
 * first command-line argument or closes the window. When the user presses Send, CreateCrashDump
 * runs four steps in order: GetLogFiles, then CollectEventLogs, then CreateCrashDumpZipArchive,
 * then SendCrashReportToWebApiAsync. Each step turns any failure into an exception with a short
 * message, and that message is shown through ErrorMessage. Every property setter raises
 * PropertyChanged so bound controls refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace CrashReporter
{
  /// <summary>
  /// The "crash" argument selects Crash and the "startup" argument selects Startup; in Startup mode
  /// GetLogFiles skips the newest log file.
  /// </summary>
  public enum ReportMode
  { Crash, Startup }

  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window, INotifyPropertyChanged
  {
    private string _errorMessage = null;
    /// <summary>
    /// This is the maximum number of log files taken after sorting newest first.
    /// </summary>
    private int _filesToCollect = 2;
    /// <summary>
    /// This is set once in the constructor; the log directory is derived from this file's folder.
    /// </summary>
    private readonly string _appSettings;
    private bool _isSendEnabled = true;
    private bool _isCloseEnabled = true;
    private ReportMode _reportMode;
    private string _successMessage = null;
    private string _mainText = null;

    public MainWindow()
    {
      InitializeComponent();
      // This must run before SelectMode, because Crash mode calls UpdateSettings, which reads this
      // path.
      _appSettings = GetApplicationSettings();
      SelectMode();
    }

    /// <summary>
    /// The setter also replaces MainText, so the bound text always matches the mode.
    /// </summary>
    public ReportMode ReportMode
    {
      get => _reportMode;
      set
      {
        _reportMode = value;
        NotifyPropertyChanged();
        MainText = _reportMode == ReportMode.Crash
                       ? "We're sorry, but something unexpected happened."
                       : "Amuse did not exit properly in the previous session";
      }
    }

    public string ErrorMessage
    {
      get => _errorMessage;
      set
      {
        _errorMessage = value;
        NotifyPropertyChanged();
      }
    }

    public string SuccessMessage
    {
      get => _successMessage;
      set
      {
        _successMessage = value;
        NotifyPropertyChanged();
      }
    }

    public bool IsSendEnabled
    {
      get => _isSendEnabled;
      set
      {
        _isSendEnabled = value;
        NotifyPropertyChanged();
      }
    }

    public bool IsCloseEnabled
    {
      get => _isCloseEnabled;
      set
      {
        _isCloseEnabled = value;
        NotifyPropertyChanged();
      }
    }

    public string MainText
    {
      get => _mainText;
      set
      {
        _mainText = value;
        NotifyPropertyChanged();
      }
    }

    /// <summary>
    /// Sets the ReportMode based on the command line argument passed to the application
    /// </summary>
    private void SelectMode()
    {
      var args = Environment.GetCommandLineArgs();
      // args[0] is the program path, so args[1] is the first real argument.
      if (args.Length > 1)
      {
        var arg = args[1];

        if (arg == "startup")
        {
          ReportMode = ReportMode.Startup;
          return;
        }

        if (arg == "crash")
        {
          ReportMode = ReportMode.Crash;
          UpdateSettings();
          return;
        }
      }

      // When no argument or an unknown one is given, the window closes without reporting.
      Close();
    }

    /// <summary>
    /// Both buttons are disabled while this runs. On success it clears the error, shows thanks,
    /// waits two seconds and closes. On failure it shows the message and re-enables only Close, so
    /// Send stays disabled.
    /// </summary>
    private async Task CreateCrashDump()
    {
      try
      {
        IsSendEnabled = false;
        IsCloseEnabled = false;
        var logDirectory = GetApplicationLogDirectory(_appSettings);
        var logfiles     = GetLogFiles(logDirectory);
        // The event log time range is taken from the chosen log files, so this step needs their
        // result first.
        var eventLogs    = CollectEventLogs(logfiles);

        var archive = CreateCrashDumpZipArchive(eventLogs, logfiles, logDirectory);

        await SendCrashReportToWebApiAsync(archive);

        ErrorMessage   = string.Empty;
        SuccessMessage = "Thank You :)";
        await Task.Delay(2000);
        Close();
      }
      catch (Exception ex)
      {
        ErrorMessage   = ex.Message;
        IsCloseEnabled = true;
      }
    }

    /// <summary>
    /// Replaces "HasExited": false with "HasExited": true in the appsettings.json file
    /// </summary>
    private void UpdateSettings()
    {
      try
      {
        var json = File.ReadAllText(_appSettings);
        // This only matches the exact text with one space and a trailing comma. Any other
        // formatting leaves the content unchanged, and the file is still written back.
        json = json.Replace("\"HasExited\": false,", "\"HasExited\": true,");
        File.WriteAllText(_appSettings, json);
      }
      catch (Exception)
      {
        // Called from the constructor, where a throw would end the program before the window
        // shows. The window opens with the message, and the report can still be sent.
        ErrorMessage = "Failed to update appsettings.json";
      }
    }

    private List<FileInfo> GetLogFiles(string logDirectory)
    {
      // Files are sorted newest first by last write time. For example, with files written at
      // 10:00, 9:00 and 8:00, Crash mode takes 10:00 and 9:00, while Startup mode skips 10:00 and
      // takes 9:00 and 8:00.
      var logfiles = new DirectoryInfo(logDirectory).EnumerateFiles("Amuse-*")
                                                    .Select(f => new FileInfo(f.FullName))
                                                    .OrderByDescending(f => f.LastWriteTime)
                                                    .Skip(ReportMode == ReportMode.Startup ? 1 : 0)
                                                    .Take(_filesToCollect)
                                                    .ToList();
      // An empty result stops the report here, and this message is shown to the user. This
      // includes Startup mode when only one file exists.
      if (logfiles.Count == 0)
        throw new Exception("No log files found");

      return logfiles;
    }

    private List<EventLogEntry> CollectEventLogs(List<FileInfo> logfiles)
    {
      //safety time frame to be long enough to capture all logs
      try
      {
        // The range runs from one minute before the earliest creation to one minute after the
        // latest write. For example, a creation at 9:00 and a last write at 9:30 give 8:59 to
        // 9:31.
        var startTime = logfiles.Min(x => x.CreationTime).AddMinutes(-1);
        var endTime   = logfiles.Max(x => x.LastWriteTime).AddMinutes(1);

        using var eventLog = new EventLog("Application");
        var logSources  = new List<string> { "Application Error", ".NET Runtime" };
        // Every entry of the Application log is copied into memory. The entries are then filtered
        // by source name and by time.
        var entries     = new EventLogEntry[eventLog.Entries.Count];
        eventLog.Entries.CopyTo(entries, 0);
        return entries.Where(x => logSources.Contains(x.Source))
                      .Where(x=>x.TimeGenerated >= startTime && x.TimeGenerated <= endTime)
                      .ToList();
      }
      catch (Exception)
      {
        // Any failure, including denied access to the event log, is replaced by this message, and
        // the original exception is dropped.
        throw new Exception("Failed to collect EventLogs");
      }
    }

    /// <summary>
    /// A settings file in the current working directory wins. Otherwise the per-user local
    /// application data path is returned, even if that file does not exist.
    /// </summary>
    public static string GetApplicationSettings()
    {
      var development = Path.Combine(Environment.CurrentDirectory, "appsettings.json");
      var production = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Amuse", "appsettings.json");
      return File.Exists(development) ? development : production;
    }

    public static string GetApplicationLogDirectory(string settingsPath)
    {
      // Logs are expected in a "Logs" folder next to the settings file.
      return Path.Combine(Path.GetDirectoryName(settingsPath), "Logs");
    }

    /// <summary>
    /// Creates a Zip archive containing the Amuse event logs and log files
    /// </summary>
    private string CreateCrashDumpZipArchive(List<EventLogEntry> eventLogs, List<FileInfo> logFiles,
                                             string logDirectory)
    {
      //write events to file
      var hasEventLogs = eventLogs.Count > 0;
      // The name suffix comes from the newest chosen log file. For example, a log named with the
      // prefix followed by "run1.log" yields "run1", giving "EventLog-run1.txt" and
      // "CrashDump-run1.zip". GetLogFiles never returns an empty list, so the first item exists.
      var fileName     = Path.GetFileNameWithoutExtension(logFiles.FirstOrDefault().Name.Replace("Amuse-", ""));
      var eventLogPath = Path.Combine(logDirectory, "EventLog-" + fileName + ".txt");
      var zipFilePath  = Path.Combine(logDirectory, "CrashDump-" + fileName + ".zip");
      try
      {
        // Any archive left over from an earlier attempt with the same name is removed first.
        if (File.Exists(zipFilePath))
          File.Delete(zipFilePath);

        // The event text file is written only when entries exist; otherwise the archive holds only
        // the log files.
        if (hasEventLogs)
        {
          using (StreamWriter writer = new StreamWriter(eventLogPath))
          {
            foreach (var ev in eventLogs) writer.WriteLine($"{ev.TimeGenerated} - {ev.Source} - {ev.Message}");
          }
        }

        using (FileStream zipStream = new FileStream(zipFilePath, FileMode.Create))
        {
          // Entries are added through Ext.CreateEntryFromFile. Disposing the archive writes the
          // zip directory to the file.
          using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Update))
          {
            foreach (var logFile in logFiles)
              archive.CreateEntryFromFile(logFile.FullName, logFile.Name);

            if (hasEventLogs)
              archive.CreateEntryFromFile(eventLogPath, Path.GetFileName(eventLogPath));
          }
        }

        return zipFilePath;
      }
      catch (Exception)
      {
        throw new Exception("Failed to create Zip archive");
      }
      finally
      {
        // The temporary event text file is removed whether or not zipping succeeded. The zip
        // itself stays in the log directory.
        if (hasEventLogs)
          File.Delete(eventLogPath);
      }
    }

    /// <summary>
    /// Sends crash dump to Web Api on external server
    /// </summary>
    public async Task SendCrashReportToWebApiAsync(string zipFilePath)
    {
      try
      {
        // The CRASHREPORT_URL environment variable overrides the built-in endpoint.
        var url                  = Environment.GetEnvironmentVariable("CRASHREPORT_URL") ?? "https://www.crashreports.example/api/crashreport";
        var multipartFormContent = new MultipartFormDataContent();
        // The file is opened before the using block. The form then owns this content and closes
        // the file when it is disposed.
        var fileStreamContent    = new StreamContent(File.OpenRead(zipFilePath));
        multipartFormContent.Add(fileStreamContent, name: "CrashReportFile", fileName: Path.GetFileName(zipFilePath));

        // Disposing the form disposes its file content and so closes the zip file.
        using (multipartFormContent)
        using (var httpClient = new HttpClient())
        {
          var response = await httpClient.PostAsync(url, multipartFormContent);
          // Any non-success status throws. The catch below replaces this error, and any network
          // error, with the same message.
          if (!response.IsSuccessStatusCode)
            throw new Exception("Failed to send Zip archive");
        }
      }
      catch (Exception)
      {
        throw new Exception("Failed to send Zip archive");
      }
    }

    #region Event Handlers

    /// <summary>
    /// This handler is async void because it handles a UI event. CreateCrashDump catches every
    /// exception, so none escapes here.
    /// </summary>
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
      await CreateCrashDump();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    #endregion

    #region Implementations for INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    // This method is called by the Set accessor of each property.
    // The CallerMemberName attribute that is applied to the optional propertyName
    // parameter causes the property name of the caller to be substituted as an argument.
    public void NotifyPropertyChanged([CallerMemberName] string property = "")
    {
      // PropertyChanged is null when nothing is subscribed. The property name comes from the
      // calling setter.
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }

    #endregion
  }

  public static class Ext
  {
    /// <summary>
    /// This creates an entry with optimal compression and streams the file into it. Both streams
    /// are disposed before returning, so the entry is complete before the next one is created,
    /// which Update mode needs because only one entry may be open at a time.
    /// </summary>
    public static void CreateEntryFromFile(this ZipArchive archive, string filePath, string entryName)
    {
      using (var entryStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open())
      {
        using (var fileStream =
               new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          fileStream.CopyTo(entryStream);
        }
      }
    }
  }
}
