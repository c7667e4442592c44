using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DDEngine
{
    /// <summary>
    /// Reads the text of attachments: PDF with PdfPig, other files as text.
    /// </summary>
    public class DDCRead
    {
        private static readonly Regex PrintableRun = new Regex(@"[\t\x20-\x7E\u00A0-\u024F]{4,}");

        public void GetTextFromPDF(byte[] pdfBytes, ref string text, ref string error, bool isThreadRunning)
        {
            if (pdfBytes == null)
            {
                error = "No PDF data.";
                return;
            }

            // Some callers pass MemoryStream.GetBuffer(), which may carry unused zero bytes after %%EOF.
            int length = pdfBytes.Length;
            while (length > 0 && pdfBytes[length - 1] == 0)
            {
                length--;
            }
            if (length != pdfBytes.Length)
            {
                Array.Resize(ref pdfBytes, length);
            }

            try
            {
                using (PdfDocument document = PdfDocument.Open(pdfBytes))
                {
                    text = ReadPages(document, isThreadRunning);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        }

        public void GetTextFromPDF(string pdfFilePath, ref string text, ref string error, bool isThreadRunning)
        {
            try
            {
                using (PdfDocument document = PdfDocument.Open(pdfFilePath))
                {
                    text = ReadPages(document, isThreadRunning);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        }

        /// <summary>
        /// Windows' IFilter is not available, so the file is read as text (the callers hand this
        /// the source, markup, csv and similar files that have no reader of their own). A file
        /// with zero bytes that is not UTF-16 is binary (.doc, .one, ...): its runs of printable
        /// characters, read both as single-byte and as UTF-16 text, are returned instead.
        /// </summary>
        public string ReadFileByIFilter(string filePath, ref string error)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                string text;
                using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
                {
                    text = reader.ReadToEnd();
                }
                if (text.IndexOf('\0') < 0)
                {
                    return text;
                }

                StringBuilder runs = new StringBuilder();
                foreach (string candidate in new[] { Encoding.GetEncoding(28591).GetString(bytes), Encoding.Unicode.GetString(bytes) })
                {
                    foreach (Match match in PrintableRun.Matches(candidate))
                    {
                        runs.Append(match.Value).Append(Environment.NewLine);
                    }
                }
                return runs.ToString();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return string.Empty;
            }
        }

        private static string ReadPages(PdfDocument document, bool isThreadRunning)
        {
            StringBuilder text = new StringBuilder();
            foreach (Page page in document.GetPages())
            {
                if (!isThreadRunning)
                {
                    break;
                }
                text.AppendLine(string.Join(" ", page.GetWords().Select(word => word.Text)));
            }
            return text.ToString();
        }
    }
}
