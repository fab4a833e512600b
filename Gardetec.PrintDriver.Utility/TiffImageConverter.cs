using System.Drawing;
using System.Drawing.Imaging;

namespace Gardetec.PrintDriver.Utility
{
  public class TiffImageConverter
  {
    static public int GetPageCount(string tifFilename)
    {
      using (Image tif = Image.FromFile(tifFilename))
      {
        return tif.GetFrameCount(FrameDimension.Page);
      }
    }

    /// <summary>
    /// Writes the page at the zero-based pageIndex as {pageIndex + 1}.gif, at full size into
    /// pagesFolder and as a thumbnail into thumbsFolder. Returns the page image's file name.
    /// </summary>
    static public string BuildPage(string tifFilename, string thumbsFolder, string pagesFolder, int pageIndex)
    {
      string filename = string.Format(@"{0}.gif", (pageIndex + 1).ToString());
      using (Image tif = Image.FromFile(tifFilename))
      {
        tif.SelectActiveFrame(FrameDimension.Page, pageIndex);
        // Copy the page first, since saving the tif itself can write all of its frames
        using (Bitmap page = new Bitmap(tif))
        {
          page.Save(pagesFolder + filename, ImageFormat.Gif);
          // The thumbnail is 100 pixels wide and keeps the aspect ratio of the page
          using (Bitmap thumb = new Bitmap(page, 100, page.Height * 100 / page.Width))
          {
            thumb.Save(thumbsFolder + filename, ImageFormat.Gif);
          }
        }
      }
      return pagesFolder + filename;
    }

    /// <summary>
    /// Builds every page of the tif and returns the page images' file names in page order.
    /// </summary>
    static public string[] BuildAll(string tifFilename, string thumbsFolder, string pagesFolder)
    {
      int pages = GetPageCount(tifFilename);
      string[] pageFilenames = new string[pages];
      for (int i = 0; i < pages; i++)
      {
        pageFilenames[i] = BuildPage(tifFilename, thumbsFolder, pagesFolder, i);
      }
      return pageFilenames;
    }
  }
}
