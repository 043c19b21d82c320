/*
 * Decides whether a local file has a valid Authenticode signature and whether the signer's
 * certificate subject contains the expected name. It places a WINTRUST_FILE_INFO in unmanaged
 * memory and points a WINTRUST_DATA at it. It calls WinVerifyTrust with the generic verify action
 * and reads the signer certificate only when that succeeds. The finally block frees the unmanaged
 * block on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceUpgrade.WhiteUpgrade
{
    /// <summary>
    /// File checks of the local firmware files.
    /// </summary>
    public static class FileUtil
    {
        #region Signature

        /// <summary>
        /// True when the file carries a valid Authenticode signature (WinVerifyTrust) whose signer is Dratavia.
        /// </summary>
        public static bool CheckDrataviaFileSignature(string filePath)
        {
            Win32Api.WINTRUST_FILE_INFO fileInfo = new Win32Api.WINTRUST_FILE_INFO();
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(Win32Api.WINTRUST_FILE_INFO));
            fileInfo.pcwszFilePath = filePath;
            // WinVerifyTrust takes the file info by pointer, so the structure is marshalled into
            // an HGlobal block; fDeleteOld is false because the block is fresh.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32Api.WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                Win32Api.WINTRUST_DATA data = new Win32Api.WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(Win32Api.WINTRUST_DATA));
                data.dwUIChoice = Win32Api.WTD_UI_NONE;
                // No UI and no revocation check, so the check rests on the signature and chain
                // alone.
                data.fdwRevocationChecks = Win32Api.WTD_REVOKE_NONE;
                data.dwUnionChoice = Win32Api.WTD_CHOICE_FILE;
                data.pFile = pFile;
                // With IGNORE no state handle is kept, so no closing call is needed.
                data.dwStateAction = Win32Api.WTD_STATEACTION_IGNORE;

                int result = Win32Api.WinVerifyTrust(IntPtr.Zero, Win32Api.WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                // Any nonzero result counts as untrusted; it is logged as 8 hex digits.
                if (result != 0)
                {
                    LogHelper.Warn("CheckDrataviaFileSignature: {0} is not trusted, 0x{1:X8}", filePath, result);
                    return false;
                }

                string subject = X509Certificate.CreateFromSignedFile(filePath).Subject;
                LogHelper.Debug("CheckDrataviaFileSignature: {0} signed by {1}", filePath, subject);
                // A case-insensitive match anywhere in the subject, so the name may sit in any of
                // its fields.
                return subject.IndexOf("Dratavia", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception e)
            {
                // For example, CreateFromSignedFile throws when it cannot get a certificate from
                // the file; every exception counts as not trusted.
                LogHelper.Exception(e);
                return false;
            }
            finally
            {
                // DestroyStructure frees any memory that StructureToPtr allocated for the fields;
                // FreeHGlobal then frees the block itself.
                Marshal.DestroyStructure(pFile, typeof(Win32Api.WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        #endregion
    }
}
