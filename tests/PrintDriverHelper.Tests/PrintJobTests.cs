/*
 * These tests run the print flow end to end: each copies a sample TIF to the name the fax printer
 * driver writes, then calls Utility.Initialize or the helper's Main, and checks the page and
 * thumbnail GIFs, fax.xml and gardetec.log. The constructor makes a fresh working folder with the
 * temp folder inside it and writes a default config, and Dispose restores the previous folder and
 * deletes everything. Within a test, Print must come before the code that reads the TIF, and
 * WriteConfig before the code that reads the config.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Gardetec.PrintDriver.Utility;
using Xunit;

// Every test changes the working folder, so none may run beside another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintDriverHelper.Tests
{
  /// <summary>
  /// Each test runs in a new working folder, where each C:\gardetec\... path is a plain name under Mono.
  /// </summary>
  public class PrintJobTests : IDisposable
  {
    /// <summary>
    /// Built from the test binaries' base directory, so the sample TIFs are still found after the
    /// working folder changes.
    /// </summary>
    private static string _dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    private static string _tempFolder = @"C:\gardetec\temp\";
    private static string _faxXmlFileName = _tempFolder + "fax.xml";
    private static string _logFileName = _tempFolder + "gardetec.log";
    /// <summary>
    /// Read when the instance is created, before the constructor makes the work folder current.
    /// </summary>
    private string _previousFolder = Directory.GetCurrentDirectory();
    private string _workFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public PrintJobTests()
    {
      // Created before the working folder changes, so it is combined with the work folder
      // explicitly rather than resolved against the old current folder.
      Directory.CreateDirectory(Path.Combine(_workFolder, _tempFolder));
      Directory.SetCurrentDirectory(_workFolder);
      // By default no fax program is named and logging is on; tests needing other settings write
      // the config again.
      WriteConfig("", "1");
    }

    public void Dispose()
    {
      Directory.SetCurrentDirectory(_previousFolder);
      Directory.Delete(_workFolder, true);
    }

    static void WriteConfig(string printDriverApp, string logInfo)
    {
      File.WriteAllText(@"C:\gardetec\config.xml", string.Format(
        "<config><printdriverapp>{0}</printdriverapp><log-info>{1}</log-info></config>", printDriverApp, logInfo));
    }

    // What the fax printer driver does: writes the print job as FXP-<USER>.TIF
    static void Print(string tif)
    {
      // Overwriting lets a later Print replace the job with a longer TIF, which is how the tests
      // make the TIF grow.
      File.Copy(Path.Combine(_dataFolder, tif), _tempFolder + "FXP-" + Environment.UserName.ToUpper() + ".TIF", true);
    }

    static void RunHelper()
    {
      Assembly helper = Assembly.Load("PrintDriverHelper");
      // Main is private and static; an empty argument array runs it as if started with no
      // arguments.
      helper.GetType("PrintDriverHelper.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
        .Invoke(null, new object[] { new string[0] });
    }

    static XmlDocument FaxXml()
    {
      XmlDocument doc = new XmlDocument();
      doc.Load(_faxXmlFileName);
      return doc;
    }

    static string Log()
    {
      // Returns an empty string when there is no log, so Contains checks give false instead of
      // throwing.
      return File.Exists(_logFileName) ? File.ReadAllText(_logFileName) : string.Empty;
    }

    [Fact]
    public void NewFaxWritesOneGifPerPageAndFaxXmlThenStartsTheFaxProgram()
    {
      // The script only creates a file named started, which is how the test sees that the fax
      // program was launched.
      File.WriteAllText("app.sh", "#!/bin/sh\ntouch started\n");
      Process.Start("chmod", "+x app.sh").WaitForExit();
      WriteConfig(Path.GetFullPath("app.sh"), "1");
      Print("two-pages.tif");

      RunHelper();

      for (int page = 1; page <= 2; page++)
      {
        using (Bitmap image = new Bitmap(Utility.GetPageFilename(page)))
        using (Bitmap thumb = new Bitmap(Utility.GetThumbFilename(page)))
        {
          // The test TIF's page n has a black bar from x = n * 40 to n * 40 + 30
          Assert.True(image.GetPixel(page * 40 + 15, 130).GetBrightness() < 0.5);
          // The probe lands on the other page's bar: on page 1 it reads x = 95, inside page 2's
          // bar from 80 to 110, and must be light there.
          Assert.True(image.GetPixel((3 - page) * 40 + 15, 130).GetBrightness() > 0.5);
          // A single frame shows that only the selected page was saved, not the whole TIF.
          Assert.Equal(1, image.GetFrameCount(FrameDimension.Page));
          Assert.Equal(1, thumb.GetFrameCount(FrameDimension.Page));
          Assert.True(thumb.Width < image.Width && thumb.Height < image.Height);
        }
      }
      XmlDocument doc = FaxXml();
      XmlElement elFile = (XmlElement)doc.SelectSingleNode("/fax/files/file");
      Assert.Equal(1, doc.SelectNodes("/fax/files/file").Count);
      Assert.Equal("1", elFile.GetAttribute("id"));
      Assert.Equal("2", elFile.GetAttribute("count"));
      Assert.Equal(2, doc.SelectNodes("/fax/pages/page").Count);
      Assert.Equal("false", ((XmlElement)doc.SelectSingleNode("/fax/pages")).GetAttribute("sent"));
      // The program starts asynchronously, so this polls up to 100 times at 100 ms, about ten
      // seconds.
      for (int i = 0; i < 100 && !File.Exists("started"); i++) Thread.Sleep(100);
      Assert.True(File.Exists("started"));
    }

    [Fact]
    public void PagesAppendToAnUnsentFaxOnlyWhenTheTifGrows()
    {
      Print("two-pages.tif");
      Assert.True(Utility.Initialize());
      Print("three-pages.tif");

      // Growing from two to three pages adds file 2 with a count of 1, and page 3 refers to it.
      Assert.True(Utility.Initialize());

      XmlDocument doc = FaxXml();
      Assert.Equal("1", ((XmlElement)doc.SelectSingleNode("/fax/files/file[@id='2']")).GetAttribute("count"));
      Assert.Equal("2", ((XmlElement)doc.SelectSingleNode("/fax/pages/page[@id='3']")).GetAttribute("fileid"));
      Assert.True(File.Exists(Utility.GetPageFilename(3)));

      string faxXml = File.ReadAllText(_faxXmlFileName);
      // A third call with an unchanged TIF must leave fax.xml byte for byte the same and log that
      // there was nothing to append.
      Assert.True(Utility.Initialize());
      Assert.Equal(faxXml, File.ReadAllText(_faxXmlFileName));
      Assert.Contains("INFO: AppendNew() No new pages to Append", Log());
    }

    [Fact]
    public void SentFaxIsRebuiltFromTheTifAlone()
    {
      Print("two-pages.tif");
      Utility.Initialize();
      XmlDocument doc = FaxXml();
      ((XmlElement)doc.SelectSingleNode("/fax/pages")).SetAttribute("sent", "true");
      doc.Save(_faxXmlFileName);
      Print("three-pages.tif");

      Assert.True(Utility.Initialize());

      doc = FaxXml();
      Assert.Equal(1, doc.SelectNodes("/fax/files/file").Count);
      Assert.Equal("3", ((XmlElement)doc.SelectSingleNode("/fax/files/file")).GetAttribute("count"));
      Assert.Equal(3, doc.SelectNodes("/fax/pages/page").Count);
    }

    [Fact]
    public void FaxProgramRegeneratesPagesAndCleansUp()
    {
      Print("two-pages.tif");
      Utility.Initialize();
      File.Delete(Utility.GetPageFilename(2));

      // GeneratePage(1) is expected to restore the deleted page 2 image as well, while page 9,
      // beyond the two pages, returns false.
      Assert.True(Utility.GeneratePage(1));
      Assert.True(File.Exists(Utility.GetPageFilename(2)));
      Assert.False(Utility.GeneratePage(9));
      Assert.Contains("<page id=\"2\"", Utility.DumpFaxXml());

      Utility.CleanUp();

      Assert.False(Directory.Exists(_tempFolder + @"thumbs\"));
      Assert.False(Directory.Exists(_tempFolder + @"pages\"));
      Assert.False(File.Exists(_faxXmlFileName));
      Assert.Equal(string.Empty, Utility.DumpFaxXml());
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public void NoTifFailsAndIsLoggedOnlyWhenLogInfoIsOn(string logInfo, bool logged)
    {
      // With log-info 0 the error is not written, and no log file is created at all.
      WriteConfig("", logInfo);

      Assert.False(Utility.Initialize());

      Assert.Equal(logged, Log().Contains("ERROR: No TIF file found to process"));
      Assert.Equal(logged, File.Exists(_logFileName));
    }

    [Fact]
    public void HelperLogsAFailedStartOfTheFaxProgram()
    {
      Print("two-pages.tif");

      // The default config names no fax program, so starting it fails; fax.xml is still written
      // and the log holds exactly one line.
      RunHelper();

      Assert.True(File.Exists(_faxXmlFileName));
      Assert.Single(File.ReadAllLines(_logFileName));
    }

    [Fact]
    public void UnsentFaxWithoutItsFoldersOrSentFlagFails()
    {
      Print("two-pages.tif");
      Utility.Initialize();
      Directory.Delete(_tempFolder + @"thumbs\");

      Assert.False(Utility.Initialize());
      Assert.Contains("ERROR: AppendNew() Unable to locate Thumbs folder", Log());

      // A fax.xml whose pages element has no sent attribute also makes Initialize fail.
      File.WriteAllText(_faxXmlFileName, "<fax><files /><pages /></fax>");
      Assert.False(Utility.Initialize());
    }
  }
}
