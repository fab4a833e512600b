// Stand-in for the fax program that config.xml names in <printdriverapp>, which the helper starts
// last. The real fax program is not part of this code. This one only shows the library's calls:
//   FaxProgram.exe           prints the TIF in use, the config, fax.xml and each page's images
//   FaxProgram.exe page N    calls GeneratePage(N) and prints what it returns
//   FaxProgram.exe cleanup   calls CleanUp()
using System;
using System.IO;
using System.Xml;
using Gardetec.PrintDriver.Utility;

namespace FaxProgram
{
  class Program
  {
    static void Main(string[] args)
    {
      if (args.Length == 2 && args[0] == "page")
      {
        Console.WriteLine(Utility.GeneratePage(int.Parse(args[1])));
        return;
      }
      if (args.Length == 1 && args[0] == "cleanup")
      {
        Utility.CleanUp();
        return;
      }

      Console.WriteLine("TIF: " + Utility.GetDocumentFilename());
      Utility.GardetecConfig config = Utility.GetConfig();
      Console.WriteLine("printdriverapp: " + config.printDriverApp);
      Console.WriteLine("log-info: " + config.logInfo);
      string faxXml = Utility.DumpFaxXml();
      Console.WriteLine("fax.xml: " + faxXml);
      if (faxXml.Equals(string.Empty)) return;

      XmlDocument doc = new XmlDocument();
      doc.LoadXml(faxXml);
      foreach (XmlElement elPage in doc.GetElementsByTagName("page"))
      {
        int pageNbr = int.Parse(elPage.GetAttribute("id"));
        string pageFilename = Utility.GetPageFilename(pageNbr);
        string thumbFilename = Utility.GetThumbFilename(pageNbr);
        Console.WriteLine("page {0}: {1} exists {2}, {3} exists {4}", pageNbr,
          pageFilename, File.Exists(pageFilename), thumbFilename, File.Exists(thumbFilename));
      }
    }
  }
}
