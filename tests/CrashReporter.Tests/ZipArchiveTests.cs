/*
 * Checks that logs zipped through Ext.CreateEntryFromFile come back as one entry each, in order,
 * named as given and holding the log's text. The logs are written to a fresh temporary directory,
 * which is deleted at the end.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace CrashReporter.Tests
{
  public class ZipArchiveTests
  {
    [Fact]
    public void CreateEntryFromFile_WritesEachLogUnderItsName()
    {
      var directory = Directory.CreateTempSubdirectory().FullName;
      var logs      = new[] { ("Log-1.log", "first log"), ("Log-2.log", "second log") };
      foreach (var (name, text) in logs)
        File.WriteAllText(Path.Combine(directory, name), text);
      var zipFilePath = Path.Combine(directory, "CrashDump-1.zip");

      // Built as CreateCrashDumpZipArchive builds it. Ext is named, since System.IO.Compression
      // has an extension method of the same name.
      using (var zipStream = new FileStream(zipFilePath, FileMode.Create))
      {
        // The archive must be disposed before the file is reopened, so that its entries are
        // written out first.
        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Update))
        {
          foreach (var (name, _) in logs)
            Ext.CreateEntryFromFile(archive, Path.Combine(directory, name), name);
        }
      }

      using (var archive = ZipFile.OpenRead(zipFilePath))
      {
        Assert.Equal(logs.Length, archive.Entries.Count);
        for (var i = 0; i < logs.Length; i++)
        {
          // Entries are compared by index, so this also relies on them keeping the order they were
          // added in.
          Assert.Equal(logs[i].Item1, archive.Entries[i].Name);
          using (var reader = new StreamReader(archive.Entries[i].Open()))
            Assert.Equal(logs[i].Item2, reader.ReadToEnd());
        }
      }
      Directory.Delete(directory, true);
    }
  }
}
