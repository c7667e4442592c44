using Microsoft.Exchange.WebServices.Data;
using System;
using System.IO;
using System.IO.Compression;
using System.Management.Automation;

namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        /// <summary>
        /// Tries to load the attachment into objStream up to m_iAttempWhenFailed times and returns
        /// true on the first success. The stream is emptied before each attempt, so data written by
        /// a failed attempt is not kept. If that count is zero or less, or the thread has stopped,
        /// nothing is loaded and false is returned.
        /// </summary>
        public bool GetStreamIfLoadFailed(FileAttachment fileAttachment, ref MemoryStream objStream,
                                            ref string strErrorReturn)
        {
            bool bResult = false;
            for (int c = 1; c <= m_iAttempWhenFailed; c++)
            {
                if (! m_bIsThreadRunning)
                    break;
                // Cleared on each attempt, so after a success it is empty and after all attempts
                // fail it holds only the last error.
                strErrorReturn = "";
                try
                {
                    objStream.SetLength(0);
                    fileAttachment.Load(objStream);
                    bResult = true;
                    System.Threading.Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    bResult = false;
                    strErrorReturn = ex.Message;
                    // Waits before the next attempt; a failure on the last attempt still waits
                    // before returning.
                    System.Threading.Thread.Sleep(400);
                    continue;
                }
                break;
            }
            return bResult;
        }

        #region Exist Incremental Sequence
        /// <summary>
        /// True only when all four values are non-empty, both folder paths match and the checksums
        /// match, both compared ignoring case. An item moved to another folder counts as changed
        /// even if its checksum is the same.
        /// </summary>
        private bool CheckItemIsIncrement(string strValueFromTag, string strChecksumFromProfile,
                                          string strTagFolderPath, string strMailFolderPath)
        {
            bool blResult = false;
            if (String.IsNullOrEmpty(strChecksumFromProfile) || String.IsNullOrEmpty(strValueFromTag) ||
                String.IsNullOrEmpty(strTagFolderPath) || String.IsNullOrEmpty(strMailFolderPath))
                return blResult;

            if (!strTagFolderPath.Equals(strMailFolderPath, StringComparison.InvariantCultureIgnoreCase))
            {
                blResult = false;
            }
            else if (strChecksumFromProfile.Equals(strValueFromTag,StringComparison.InvariantCultureIgnoreCase))
            {
                blResult = true;
            }
            return blResult;
        }

        #endregion
    }
}
