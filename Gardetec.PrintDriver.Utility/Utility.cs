using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;

namespace Gardetec.PrintDriver.Utility
{
  public class Utility
  {
    private static string _serviceEndpointUrl = @"https://fws.fax-service.example/xws/";

    private static string _filenameFmt = @"{0}.gif";
    private static string _installFolder = @"C:\gardetec\";
    /// <summary>
    /// The folders derive from the install folder: temp is C:\gardetec\temp\, and thumbs and pages
    /// sit beneath it.
    /// </summary>
    private static string _tempFolder = string.Format(@"{0}{1}", _installFolder, @"temp\");
    private static string _thumbsFolder = string.Format(@"{0}{1}", _tempFolder, @"thumbs\");
    private static string _pagesFolder = string.Format(@"{0}{1}", _tempFolder, @"pages\");
    private static string _faxXmlFileName = string.Format(@"{0}{1}", _tempFolder, "fax.xml");
    private static string _logFileName = string.Format(@"{0}{1}", _tempFolder, "gardetec.log");
    private static string _configFileName = string.Format(@"{0}{1}", _installFolder, "config.xml");
    private static string _errorLogFileName = string.Format(@"{0}{1}", _tempFolder, "gardetec.log");

    private static string _outboundFaxCreateFTSMethod = "FTS.OutboundFaxCreate";
    private static int _timeout = 180000;
    private static string _appId = "YOUR_APP_ID";
    private static string _appKey = string.Empty;

    static GardetecConfig _gardetecConfig = new GardetecConfig();
    static XmlDocument _gardetecConfigXml = new XmlDocument();

    public struct GardetecConfig
    {
      public string printDriverApp;
      public string logInfo;
    }

    /// <summary>
    /// Chooses between starting a new fax and appending to the current one. A new fax is started
    /// when fax.xml is absent or its pages are marked sent. Returns false when no TIF is found or
    /// any step fails.
    /// </summary>
    static public bool Initialize()
    {
      // If the tif can be build, return true, else return false
      bool ret = true;
      string docFilename = string.Empty;
      try
      {
        LoadConfigXml();
        // Make sure the printer document (tiff) is there
        docFilename = GetDocumentFilename();
        if (docFilename == null || docFilename.Equals(string.Empty))
        {
          WriteToErrorLog("ERROR: No TIF file found to process");
          ret = false;
          return ret;
        }
        // Check to see if fax.xml exists
        System.IO.FileInfo fiFaxXML = new System.IO.FileInfo(_faxXmlFileName);
        if (fiFaxXML.Exists)
        {
          // Load fax.xml
          XmlDocument doc = new XmlDocument();
          doc.Load(_faxXmlFileName);
          // Check to see if this is a new document being printed.
          // Do this by checking the sent attribute of the pages node.
          // Save is done before a send so by checking the sent attribute we can
          // assume the last document was sent if that attribute is true.
          XmlElement elPages = (XmlElement)doc.GetElementsByTagName("pages").Item(0);
          // A missing or non-boolean "sent" attribute, or a missing <pages> element, throws here,
          // and the catch below turns that into a false return.
          if (bool.Parse(elPages.GetAttribute("sent")))
          {
            doc = null;
            ret = RebuildAll(docFilename);
          }
          else
          {
            ret = AppendNew(docFilename, doc);
            doc = null;
          }
        }
        else
        {
          ret = RebuildAll(docFilename);
        }
      }
      catch (Exception)
      {
        ret = false;
      }

      return ret;
    }

    static private bool RebuildAll(string tifFilename)
    {
      bool ret = true;
      int pages = 0;
      try
      {
        LoadConfigXml();
        // Removes the thumbs and pages folders and fax.xml first, so no images or page nodes from
        // the previous fax carry over into the new one.
        CleanUp();

        // Make sure the _thumbsFolder exists, create if it doesn't
        System.IO.DirectoryInfo diThumbs = new System.IO.DirectoryInfo(_thumbsFolder);
        if (!diThumbs.Exists) { diThumbs.Create(); }

        // Make sure the _pagesFolder exists, create if it doesn't
        System.IO.DirectoryInfo diPages = new System.IO.DirectoryInfo(_pagesFolder);
        if (!diPages.Exists) { diPages.Create(); }

        // Build the page and thumb images
        string[] pageFilenames = TiffImageConverter.BuildAll(tifFilename, _thumbsFolder, _pagesFolder);
        // Each returned image becomes one <page> node, so the count attribute and the number of
        // pages for file 1 always match.
        pages = pageFilenames.Length;

        // Build the fax.xml document
        string firstFileId = "1";
        XmlDocument faxDoc = new XmlDocument();

        XmlElement elFax = (XmlElement)faxDoc.AppendChild(faxDoc.CreateElement("fax"));

        XmlElement elFiles = (XmlElement)elFax.AppendChild(faxDoc.CreateElement("files"));
        // Add an id attribute to the <files> node and set it to the tifFilename value
        elFiles.SetAttribute("id", tifFilename);
        // Add file with id of 1
        // All documents printed into the driver become a single file being
        // appended to the last one over and over until the sent flag on the
        // pages node is set to true.
        XmlElement elFile = (XmlElement)elFiles.AppendChild(faxDoc.CreateElement("file"));
        elFile.SetAttribute("id", firstFileId);
        // Written in the current culture's format, so it is only meant to be read back on a
        // machine with the same settings.
        elFile.SetAttribute("timestamp", DateTime.Now.ToString());
        elFile.SetAttribute("count", pages.ToString());

        XmlElement elPages = (XmlElement)elFax.AppendChild(faxDoc.CreateElement("pages"));
        elPages.SetAttribute("edited", "false");
        // Every rebuild starts unsent. Initialize relies on this flag to decide between appending
        // and starting over.
        elPages.SetAttribute("sent", "false");
        int pageNbr = 1;
        // Add pages with annotation nodes correspond to the number of images created
        foreach (string fileName in pageFilenames)
        {
          XmlElement elPage = (XmlElement)elPages.AppendChild(faxDoc.CreateElement("page"));
          // assume the number of pages equals the number of thumb nodes.
          elPage.SetAttribute("id", pageNbr.ToString());
          elPage.SetAttribute("fileid", firstFileId);
          elPage.SetAttribute("rotation", "0");
          elPage.SetAttribute("active", "true");
          elPage.AppendChild(faxDoc.CreateElement("annotations"));
          pageNbr++;
        }

        XmlElement elSettings = (XmlElement)elFax.AppendChild(faxDoc.CreateElement("settings"));
        elSettings.AppendChild(faxDoc.CreateElement("recipients"));

        // Add a coverpage node regardless of setting changes
        XmlElement elCoverPage = (XmlElement)elSettings.AppendChild(faxDoc.CreateElement("coverpage"));
        elCoverPage.SetAttribute("id", "-1");
        elCoverPage.AppendChild(faxDoc.CreateElement("subject"));
        elCoverPage.AppendChild(faxDoc.CreateElement("reference"));
        elCoverPage.AppendChild(faxDoc.CreateElement("notes"));

        // Save the <fax>/fax.xml file
        faxDoc.Save(_faxXmlFileName);
      }
      catch (Exception ex) { WriteToErrorLog("ERROR: RebuildAll() Exception: " + ex.Message); ret = false; }
      return ret;
    }

    static private bool AppendNew(string tifFilename, XmlDocument faxDoc)
    {
      bool ret = true;
      int pages = 0;
      int processedPages = 0;

      try
      {
        LoadConfigXml();
        // Make sure the _thumbsFolder exists
        System.IO.DirectoryInfo diThumbs = new System.IO.DirectoryInfo(_thumbsFolder);
        if (!diThumbs.Exists)
        {
          WriteToErrorLog("ERROR: AppendNew() Unable to locate Thumbs folder");
          ret = false; return ret;
        }

        // Make sure the _pagesFolder exists
        System.IO.DirectoryInfo diPages = new System.IO.DirectoryInfo(_pagesFolder);
        if (!diPages.Exists)
        {
          WriteToErrorLog("ERROR: AppendNew() Unable to locate Pages folder");
          ret = false; return ret;
        }

        // Determine how many pages in TIF file
        pages = TiffImageConverter.GetPageCount(tifFilename);

        // Determine how many pages already a part of faxDoc
        int fileId = 0;
        XmlElement elFiles = (XmlElement)faxDoc.GetElementsByTagName("files").Item(0);

        foreach (XmlNode nodeFile in elFiles.SelectNodes("file"))
        {
          fileId++;
          int cnt = 0;
          // A non-numeric count adds 0. A missing count attribute throws and is caught below.
          int.TryParse(nodeFile.Attributes["count"].Value, out cnt);
          processedPages += cnt;
        }

        if (processedPages >= pages)
        {
          // no new pages to append
          ret = true;
          WriteToInfoLog("INFO: AppendNew() No new pages to Append");
          return ret;
        }
        // New file id
        fileId++;
        // Add file node
        XmlElement elFile = (XmlElement)elFiles.AppendChild(faxDoc.CreateElement("file"));
        elFile.SetAttribute("id", fileId.ToString());
        elFile.SetAttribute("timestamp", DateTime.Now.ToString());
        elFile.SetAttribute("count", (pages - processedPages).ToString());

        XmlElement elPages = (XmlElement)faxDoc.GetElementsByTagName("pages").Item(0);
        // i is the zero-based page index in the TIF, and the page id is i + 1. For example,
        // earlier files with counts 3 and 2 give processedPages = 5. An 8-page TIF then adds file
        // id 3 with count 3, builds indexes 5 to 7 and writes page ids 6 to 8.
        for (int i = processedPages; i < pages; i++)
        {
          // Call BuildPage
          TiffImageConverter.BuildPage(GetDocumentFilename(), _thumbsFolder, _pagesFolder, i);
          XmlElement elPage = (XmlElement)elPages.AppendChild(faxDoc.CreateElement("page"));
          // assume the number of pages equals the number of thumb nodes.
          elPage.SetAttribute("id", (i + 1).ToString());
          elPage.SetAttribute("fileid", fileId.ToString());
          elPage.SetAttribute("rotation", "0");
          elPage.SetAttribute("active", "true");
          elPage.AppendChild(faxDoc.CreateElement("annotations"));
        }
        // Save the <fax>/fax.xml file
        faxDoc.Save(_faxXmlFileName);
      }
      catch (Exception ex) { WriteToErrorLog("ERROR: AppendNew() Exception: " + ex.Message); ret = false; }
      return ret;
    }

    /// <summary>
    /// pageNbr is passed unchanged as the page index to BuildPage, which writes into the existing
    /// thumbs and pages folders.
    /// </summary>
    static public bool GeneratePage(int pageNbr)
    {
      bool ret = true;
      try
      {
        LoadConfigXml();
        TiffImageConverter.BuildPage(GetDocumentFilename(), _thumbsFolder, _pagesFolder, pageNbr);
      }
      catch (Exception) { ret = false; }
      return ret;
    }

    static public void CleanUp()
    {
      // Check the _thumbsFolder
      System.IO.DirectoryInfo diThumbs = new System.IO.DirectoryInfo(_thumbsFolder);
      if (diThumbs.Exists) { diThumbs.Delete(true); }

      // Check the _pagesFolder
      System.IO.DirectoryInfo diPages = new System.IO.DirectoryInfo(_pagesFolder);
      if (diPages.Exists) { diPages.Delete(true); }

      // Check the <fax>/fax.xml file
      System.IO.FileInfo fiFaxXml = new System.IO.FileInfo(_faxXmlFileName);
      if (fiFaxXml.Exists) { fiFaxXml.Delete(); }
    }

    static public string GetDocumentFilename()
    {
      string documentFilename = string.Empty;
      System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(_tempFolder);
      if (di.Exists)
      {
        try
        {
          string userDocumentFilenameFmt = "FXP-{0}.TIF";
          string userDocumentPathFmt = "{0}{1}";
          string userName = Environment.UserName.ToUpper();
          string userDocumentFilename = string.Format(userDocumentFilenameFmt, userName);
          string userDocumentPath = string.Format(userDocumentPathFmt, _tempFolder, userDocumentFilename);
          System.IO.FileInfo fiUserFax = new System.IO.FileInfo(userDocumentPath);
          // A TIF named after the current user, upper-cased, takes precedence. Otherwise the first
          // FXP-*.tif that GetFiles returns is used, and that order is not guaranteed.
          if (fiUserFax.Exists)
          {
            documentFilename = userDocumentPath;
          }
          else
          {
            System.IO.FileInfo[] documentFiles = di.GetFiles("FXP-*.tif");
            if (documentFiles.Count() == 0) { documentFilename = string.Empty; }
            else { documentFilename = documentFiles[0].FullName; }
          }
        }
        catch { documentFilename = string.Empty; }
      }
      return documentFilename;
    }

    static public string GetPageFilename(int pageNbr)
    {
      // For example, page 3 gives C:\gardetec\temp\pages\3.gif.
      return _pagesFolder + string.Format(_filenameFmt, pageNbr.ToString());
    }

    static public string GetThumbFilename(int pageNbr)
    {
      return _thumbsFolder + string.Format(_filenameFmt, pageNbr.ToString());
    }

    static public GardetecConfig GetConfig()
    {
      LoadConfigXml();
      return _gardetecConfig;
    }

    /// <summary>
    /// Returns an empty string if fax.xml is missing or cannot be parsed.
    /// </summary>
    static public string DumpFaxXml()
    {
      try
      {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.Load(_faxXmlFileName);
        return doc.OuterXml;
      }
      catch
      {
        return string.Empty;
      }
    }


    /// <summary>
    /// Re-reads config.xml from disk on every call, so edits take effect without a restart. A
    /// missing or malformed file throws to the caller.
    /// </summary>
    static private void LoadConfigXml()
    {
      _gardetecConfigXml = new System.Xml.XmlDocument();
      _gardetecConfigXml.PreserveWhitespace = false;
      _gardetecConfigXml.Load(_configFileName);
      XmlNode config = _gardetecConfigXml.DocumentElement;

      // Missing elements fall back to an empty app name and to "0" for log-info.
      _gardetecConfig.printDriverApp = config["printdriverapp"] == null ? string.Empty : config["printdriverapp"].InnerText.Trim();
      _gardetecConfig.logInfo = config["log-info"] == null ? "0" : config["log-info"].InnerText.Trim();
    }

    static private void WriteToInfoLog(string logMessage)
    {
      WriteToLog(logMessage, false);
    }

    static private void WriteToErrorLog(string logMessage)
    {
      WriteToLog(logMessage, true);
    }

    static public void WriteToLog(string logMessage, bool isError)
    {
      LoadConfigXml();
      // Logging is off when log-info is "0" or absent. Any other value enables it.
      if (_gardetecConfig.logInfo.Equals("0")) return;

      string filename = isError ? _errorLogFileName : _logFileName;
      using (StreamWriter w = File.AppendText(filename))
      {
        Log(logMessage, w);
        w.Close();
      }
    }

    static private void Log(string logMessage, TextWriter w)
    {
      w.WriteLine("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), logMessage);
      w.Flush();
    }
  }
}
