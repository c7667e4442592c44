/*
 * Tests DDCRead's two text readers: GetTextFromPDF, which is given PDFs that MakePdf builds with
 * PdfPig, and ReadFileByIFilter, which is given temporary files. These tests expect both readers
 * to report trouble through the ref error string and leave the text empty when a read fails, so
 * every test checks the error and the text together.
 */
using System;
using System.IO;
using System.Text;
using DDEngine;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace LansaZo.Tests
{
    public class DDCReadTests
    {
        /// <summary>A PDF with one page per text, and the image (PNG bytes) on the first page when given.</summary>
        internal static byte[] MakePdf(byte[] png, params string[] pageTexts)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string text in pageTexts)
            {
                PdfPageBuilder page = builder.AddPage(PageSize.A4);
                page.AddText(text, 12, new PdfPoint(25, 700), font);
                if (png != null)
                {
                    page.AddPng(png, new PdfRectangle(25, 500, 125, 600));
                    png = null;
                }
            }
            return builder.Build();
        }

        [Fact]
        public void PdfTextIsReadPageByPageFromAStreamBuffer()
        {
            // Two pages are used so the expected text shows the page order and the line break
            // after each page.
            byte[] pdf = MakePdf(null, "Card 4111 1111", "Second page");
            // Some callers hand over MemoryStream.GetBuffer(), which ends in unused zero bytes.
            Array.Resize(ref pdf, pdf.Length * 2);
            string text = "";
            string error = "";

            new DDCRead().GetTextFromPDF(pdf, ref text, ref error, true);

            Assert.Equal("", error);
            // Each page's text is followed by Environment.NewLine, the last page included, and the
            // doubled zero padding adds nothing to the text.
            Assert.Equal("Card 4111 1111" + Environment.NewLine + "Second page" + Environment.NewLine, text);
        }

        [Fact]
        public void PdfIsNotReadOnceTheThreadIsStopped()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, MakePdf(null, "Card 4111 1111"));
            string text = "old";
            string error = "";

            // With the last argument false nothing is read: the text that was "old" comes back
            // empty and no error is set.
            new DDCRead().GetTextFromPDF(path, ref text, ref error, false);
            File.Delete(path);

            Assert.Equal("", error);
            Assert.Equal("", text);
        }

        [Fact]
        public void DataThatIsNoPdfReportsAnError()
        {
            string text = "";
            string error = "";

            // Bytes that are no PDF give a non-empty error and an empty text, and no exception
            // reaches the test.
            new DDCRead().GetTextFromPDF(Encoding.ASCII.GetBytes("not a pdf"), ref text, ref error, true);

            Assert.NotEqual("", error);
            Assert.Equal("", text);
        }

        [Fact]
        public void TextFileIsReadAsItIs()
        {
            string path = Path.GetTempFileName();
            // The file is written with a UTF-8 byte order mark; the text comes back without the
            // mark and with ü intact, so the mark sets the encoding and is dropped.
            File.WriteAllText(path, "name;iban\nMüller;DE89370400440532013000\n", new UTF8Encoding(true));
            string error = "";

            string text = new DDCRead().ReadFileByIFilter(path, ref error);
            File.Delete(path);

            Assert.Equal("", error);
            Assert.Equal("name;iban\nMüller;DE89370400440532013000\n", text);
        }

        [Fact]
        public void BinaryFileGivesItsRunsOfPrintableText()
        {
            string path = Path.GetTempFileName();
            using (FileStream file = File.Create(path))
            {
                // Some non-text bytes come first, then an ASCII run, then zero bytes and a control
                // byte, then UTF-16LE text; both runs must come out, so the reader finds text
                // stored at one byte per character and at two.
                file.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0, 0, 1, 2 }, 0, 8);
                byte[] ascii = Encoding.ASCII.GetBytes("SSN 123-45-6789");
                file.Write(ascii, 0, ascii.Length);
                file.Write(new byte[] { 0, 0, 3 }, 0, 3);
                byte[] wide = Encoding.Unicode.GetBytes("Card 4111");
                file.Write(wide, 0, wide.Length);
            }
            string error = "";

            string text = new DDCRead().ReadFileByIFilter(path, ref error);
            File.Delete(path);

            Assert.Contains("SSN 123-45-6789", text);
            Assert.Contains("Card 4111", text);
        }

        [Fact]
        public void MissingFileReportsAnError()
        {
            string error = "";

            // A fresh GUID as the name makes sure no such file exists.
            string text = new DDCRead().ReadFileByIFilter(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv"), ref error);

            Assert.NotEqual("", error);
            Assert.Equal("", text);
        }
    }
}
