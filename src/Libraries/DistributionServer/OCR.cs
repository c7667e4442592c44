/*
 * Reads text from images by running the external tesseract program, and pulls embedded images out
 * of zip-based Office or OpenDocument packages and PDF files as in-memory streams. The path
 * overload of OCRTesseract opens the file and hands it to the stream overload, which copies it to
 * a temp file, runs tesseract on it and deletes the file. OCR failures are reported through the
 * ref ErrorDetail, which is created when null, with an empty string returned instead of an
 * exception. The image extractors return an empty list for input they cannot read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DistributionServer
{
    /// <summary>
    /// Reads the text of images with the tesseract program, and takes the images out of Office
    /// packages and PDF files so that they can be read.
    /// </summary>
    public class OCR
    {
        private const string TesseractProgram = "tesseract";
        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, five minutes; after that the process is killed and the call
        /// fails.
        /// </summary>
        private const int TesseractTimeoutMilliseconds = 5 * 60 * 1000;

        public string OCRTesseract(string imageFilePath, ref ErrorDetail errorDetail)
        {
            // The image is copied to a temp file of our own, so that a path in the callers'
            // Windows form (backslashes, mapped by Mono's file APIs) never reaches the program.
            try
            {
                // The file stays open only until the stream overload returns, and that overload
                // has already copied it to its temp file.
                using (FileStream image = File.OpenRead(imageFilePath))
                {
                    return OCRTesseract(image, ref errorDetail);
                }
            }
            catch (Exception ex)
            {
                // Opening errors such as a missing file or denied access end here as a failed
                // result.
                return Fail(ref errorDetail, "Image file cannot be read: " + ex.Message);
            }
        }

        public string OCRTesseract(Stream imageStream, ref ErrorDetail errorDetail)
        {
            string tempPath = null;
            try
            {
                // GetTempFileName creates an empty file with a unique name, which File.Create then
                // truncates and fills.
                tempPath = Path.GetTempFileName();
                using (FileStream file = File.Create(tempPath))
                {
                    // Rewinding lets a stream that the caller already read be recognised from its
                    // start; a non-seekable stream is copied from wherever it stands.
                    if (imageStream.CanSeek)
                    {
                        imageStream.Seek(0, SeekOrigin.Begin);
                    }
                    imageStream.CopyTo(file);
                }
                return RunTesseract(tempPath, ref errorDetail);
            }
            catch (Exception ex)
            {
                return Fail(ref errorDetail, "tesseract could not be run: " + ex.Message);
            }
            finally
            {
                // Running in finally removes the temp file on success, failure and timeout alike;
                // a null path means GetTempFileName itself threw.
                if (tempPath != null)
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>Images of a .docx/.docm package (word/media), or of an OpenDocument file (Pictures).</summary>
        public List<Stream> GetImageFromWords(Stream document)
        {
            // The prefix is compared case-insensitively, and "Pictures/" entries are taken too, so
            // an OpenDocument file gives its images through any of the three methods.
            return GetImagesFromPackage(document, "word/media/");
        }

        /// <summary>Images of a .xlsx/.xlsm package (xl/media), or of an OpenDocument file (Pictures).</summary>
        public List<Stream> GetImageFromCells(Stream document)
        {
            return GetImagesFromPackage(document, "xl/media/");
        }

        /// <summary>Images of a .pptx package (ppt/media), or of an OpenDocument file (Pictures).</summary>
        public List<Stream> GetImageFromSlides(Stream document)
        {
            return GetImagesFromPackage(document, "ppt/media/");
        }

        /// <summary>Images of every page of a PDF: PNG where PdfPig can make one, else the stored bytes (e.g. JPEG).</summary>
        public List<Stream> GetImageFromPDF(Stream document)
        {
            List<Stream> images = new List<Stream>();
            try
            {
                if (document.CanSeek)
                {
                    document.Seek(0, SeekOrigin.Begin);
                }
                // The whole PDF is buffered because PdfDocument.Open is given a byte array here,
                // which also lets a non-seekable stream be read.
                MemoryStream copy = new MemoryStream();
                document.CopyTo(copy);

                using (PdfDocument pdf = PdfDocument.Open(copy.ToArray()))
                {
                    foreach (Page page in pdf.GetPages())
                    {
                        foreach (IPdfImage image in page.GetImages())
                        {
                            byte[] bytes;
                            // When PdfPig cannot produce a PNG, the bytes are taken as they are
                            // stored in the PDF.
                            if (!image.TryGetPng(out bytes))
                            {
                                bytes = image.RawMemory.ToArray();
                            }
                            images.Add(new MemoryStream(bytes));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Not a readable PDF: no images to give.
            }
            return images;
        }

        private static string RunTesseract(string imagePath, ref ErrorDetail errorDetail)
        {
            // The path is quoted so that one with spaces stays one argument; "stdout" makes
            // tesseract write the recognised text to standard output instead of a file.
            ProcessStartInfo startInfo = new ProcessStartInfo(TesseractProgram, "\"" + imagePath + "\" stdout")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(startInfo))
            {
                // Both pipes are drained asynchronously before waiting, so a full output buffer
                // cannot stall the process until it hits the timeout.
                Task<string> stdErr = process.StandardError.ReadToEndAsync();
                Task<string> stdOut = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(TesseractTimeoutMilliseconds))
                {
                    process.Kill();
                    return Fail(ref errorDetail, "tesseract did not finish in time.");
                }
                // The wait without a timeout lets the redirected output finish being read after
                // the process has exited.
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    // A non-zero exit code fails the call with tesseract's trimmed error output in
                    // the message.
                    return Fail(ref errorDetail, "tesseract failed (exit code " + process.ExitCode + "): " + stdErr.Result.Trim());
                }
                if (errorDetail == null)
                {
                    errorDetail = new ErrorDetail();
                }
                errorDetail.bIsSuccess = true;
                errorDetail.strErrorMessage = string.Empty;
                return stdOut.Result;
            }
        }

        /// <summary>
        /// Every failure returns an empty string, so callers must check bIsSuccess to tell a
        /// failure from an image with no text.
        /// </summary>
        private static string Fail(ref ErrorDetail errorDetail, string message)
        {
            if (errorDetail == null)
            {
                errorDetail = new ErrorDetail();
            }
            errorDetail.bIsSuccess = false;
            errorDetail.strErrorMessage = message;
            return string.Empty;
        }

        private static List<Stream> GetImagesFromPackage(Stream document, string mediaFolder)
        {
            List<Stream> images = new List<Stream>();
            try
            {
                if (document.CanSeek)
                {
                    document.Seek(0, SeekOrigin.Begin);
                }
                // The final argument, true, leaves the caller's stream open after the archive is
                // disposed.
                using (ZipArchive package = new ZipArchive(document, ZipArchiveMode.Read, true))
                {
                    foreach (ZipArchiveEntry entry in package.Entries)
                    {
                        bool isImage = entry.FullName.StartsWith(mediaFolder, StringComparison.OrdinalIgnoreCase)
                            || entry.FullName.StartsWith("Pictures/", StringComparison.OrdinalIgnoreCase);
                        // Zero-length entries are skipped, which also covers folder entries such
                        // as "word/media/" itself.
                        if (!isImage || entry.Length == 0)
                        {
                            continue;
                        }
                        MemoryStream image = new MemoryStream();
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.CopyTo(image);
                        }
                        // Each image is its own in-memory copy, rewound so that the reader starts
                        // at its first byte.
                        image.Position = 0;
                        images.Add(image);
                    }
                }
            }
            catch (InvalidDataException)
            {
                // Not a zip package (e.g. .rtf or .doc): it holds no package images.
            }
            return images;
        }
    }
}
