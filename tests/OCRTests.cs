/*
 * Tests the OCR class from DistributionServer. OCRTesseract must read the text of a generated PNG,
 * and for bad data or a missing file it must report failure through the ErrorDetail passed by ref.
 * GetImageFrom* must pull embedded images out of Office zip packages and PDFs. MakePng draws the
 * test images with System.Drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DistributionServer;
using Xunit;

namespace LansaZo.Tests
{
    public class OCRTests
    {
        /// <summary>A PNG with the text in black on white, large enough for tesseract.</summary>
        internal static byte[] MakePng(string text, int width, int height)
        {
            // A new Bitmap starts transparent, so it is cleared to white before the text is drawn
            // at 32 points from (10,10). A 500x80 canvas fits "SSN 123-45-6789".
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 32))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 10, 10);
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        [Fact]
        public void TextOfAnImageIsRead()
        {
            ErrorDetail err = new ErrorDetail();

            string text = new OCR().OCRTesseract(new MemoryStream(MakePng("SSN 123-45-6789", 500, 80)), ref err);

            Assert.True(err.bIsSuccess, err.strErrorMessage);
            Assert.Contains("123-45-6789", text);
        }

        [Fact]
        public void DataThatIsNoImageFailsWithTheReason()
        {
            ErrorDetail err = new ErrorDetail();

            // Plain ASCII is no image, so the result must be an empty string, the flag false, and
            // the message contains "tesseract failed".
            string text = new OCR().OCRTesseract(new MemoryStream(Encoding.ASCII.GetBytes("not an image")), ref err);

            Assert.False(err.bIsSuccess);
            Assert.Contains("tesseract failed", err.strErrorMessage);
            Assert.Equal("", text);
        }

        [Fact]
        public void MissingImageFileFails()
        {
            ErrorDetail err = new ErrorDetail();

            // A fresh GUID name cannot exist yet. Only a non-empty message is required.
            new OCR().OCRTesseract(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"), ref err);

            Assert.False(err.bIsSuccess);
            Assert.NotEqual("", err.strErrorMessage);
        }

        [Fact]
        public void ImagesAreTakenFromTheMediaFolderOfAnOfficePackage()
        {
            MemoryStream docx = new MemoryStream();
            // leaveOpen is true so docx stays usable after the archive is disposed. Both entries
            // hold bytes 1,2,3, but only the one under word/media should come back as an image.
            using (ZipArchive zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "word/document.xml", "word/media/image1.png" })
                {
                    using (Stream entry = zip.CreateEntry(name).Open())
                    {
                        entry.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    }
                }
            }
            OCR ocr = new OCR();

            // Both calls on the same stream must return the one image. The cell variant must find
            // nothing, since the package has only word/ entries.
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)ocr.GetImageFromWords(docx)[0]).ToArray());
            Assert.Single(ocr.GetImageFromWords(docx));
            Assert.Empty(ocr.GetImageFromCells(docx));
        }

        [Fact]
        public void DocumentThatIsNoPackageHasNoImages()
        {
            // RTF text is no zip package, so the slide variant must return an empty list rather
            // than throw.
            Assert.Empty(new OCR().GetImageFromSlides(new MemoryStream(Encoding.ASCII.GetBytes("{\\rtf1 plain}"))));
        }

        [Fact]
        public void ImagesOfAPdfAreGivenAsPng()
        {
            // A blank 8x8 PNG is embedded in a PDF by DDCReadTests.MakePdf. The extracted image
            // must start with the PNG signature bytes 0x89 'P' 'N' 'G'.
            byte[] pdf = DDCReadTests.MakePdf(MakePng("", 8, 8), "with image");

            MemoryStream image = (MemoryStream)new OCR().GetImageFromPDF(new MemoryStream(pdf))[0];

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.ToArray().Take(4).ToArray());
        }
    }
}
