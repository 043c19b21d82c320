/*
 * Copies every file under a given app data folder into a timestamped zip in a temp subfolder. The
 * caller can then copy that zip to another folder or give it to the default mail client as an
 * attachment. Collect must succeed first, because only it sets logFilePath, which SaveAsTo and
 * Mailto both read. Mailto builds Simple MAPI structures by hand, copies them into unmanaged
 * memory for MAPISendMail, and reports failures with message boxes instead of exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;

namespace CompanionLogCollector
{
    /// <summary>
    /// Packs the app's log folder into one zip package, saves it elsewhere or mails it through Simple MAPI.
    /// </summary>
    public class LogFileCollector
    {
        #region Simple MAPI

        /// <summary>
        /// Sequential layout with ANSI strings mirrors the native Simple MAPI MapiMessage, so the
        /// field order and types must stay as they are; the recipient and file arrays travel as
        /// pointers to unmanaged blocks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        /// <summary>
        /// Mirrors the native MapiRecipDesc, with the same layout rule as MapiMessage; eIDSize and
        /// entryID stay zero in Mailto.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr type;
        }

        private const int MAPI_LOGON_UI = 0x00000001;
        private const int MAPI_DIALOG = 0x00000008;
        private const int SUCCESS_SUCCESS = 0;
        private const int MAPI_USER_ABORT = 1;
        private const int MAPI_E_LOGIN_FAILURE = 3;

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flg, int rsv);

        #endregion

        private const string PACKAGE_PREFIX = "CompanionLogs_";
        private readonly string appDataPath;
        private readonly string workingFolder;
        private string logFilePath = "";

        public string MailContent { get; set; }

        public string MailSubject { get; set; }

        public LogFileCollector(string appDataPath)
        {
            this.appDataPath = appDataPath;
            // All packages go to one fixed folder under the user's temp path.
            workingFolder = Path.Combine(Path.GetTempPath(), "CompanionLogCollector");
        }

        public bool Collect()
        {
            try
            {
                if (!Directory.Exists(appDataPath))
                {
                    return false;
                }
                Directory.CreateDirectory(workingFolder);
                // The name carries the local time only to the second, so two calls within the same
                // second produce the same path.
                string path = Path.Combine(workingFolder, PACKAGE_PREFIX + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                if (File.Exists(path))
                {
                    // ZipArchiveMode.Create refuses an existing file, so a package from the same
                    // second is replaced.
                    File.Delete(path);
                }
                using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // Forcing exactly one trailing separator lets Substring cut the relative path:
                    // root C:\Logs\ and file C:\Logs\sub\a.log give entry sub/a.log, with forward
                    // slashes as zip entry names use.
                    string root = Path.GetFullPath(appDataPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    {
                        string entryName = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                        // Log files stay open while the app writes them, so read them shared.
                        using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (Stream target = archive.CreateEntry(entryName).Open())
                        {
                            source.CopyTo(target);
                        }
                    }
                }
                // Set only after the archive is closed, so a failed run keeps the earlier path,
                // which is empty if nothing succeeded yet.
                logFilePath = path;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        public string getLogFilePath()
        {
            return logFilePath;
        }

        public void SaveAsTo(string folder)
        {
            // Keeps the package's file name and overwrites any file of that name in the target
            // folder.
            File.Copy(logFilePath, Path.Combine(folder, Path.GetFileName(logFilePath)), true);
        }

        public void Mailto(string address)
        {
            MapiRecipDesc recipient = new MapiRecipDesc { recipClass = (int)HowTo.MAPI_TO, name = address, address = "SMTP:" + address };
            // Position -1 tells Simple MAPI not to place the attachment inside the note text.
            MapiFileDesc file = new MapiFileDesc { position = -1, path = logFilePath, name = Path.GetFileName(logFilePath) };
            IntPtr recips = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiRecipDesc)));
            IntPtr files = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiFileDesc)));
            try
            {
                // fDeleteOld is false because the fresh blocks hold no earlier structure to
                // release.
                Marshal.StructureToPtr(recipient, recips, false);
                Marshal.StructureToPtr(file, files, false);
                MapiMessage message = new MapiMessage
                {
                    subject = MailSubject,
                    noteText = MailContent,
                    recipCount = 1,
                    recips = recips,
                    fileCount = 1,
                    files = files
                };
                // No session and no owner window are passed; MAPI_LOGON_UI lets the client ask for
                // logon, and MAPI_DIALOG opens its compose window so the user sends the mail.
                int error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
                // Logon failure gets its own message; a cancelled compose window (MAPI_USER_ABORT)
                // stays silent, and any other nonzero code shows the generic failure.
                if (error == MAPI_E_LOGIN_FAILURE)
                {
                    MessageBox.Show(Properties.Resources.PPA_LOGCOLLECT_MAIL_LOGON_ERROR, MainWindow.title);
                }
                else if (error != SUCCESS_SUCCESS && error != MAPI_USER_ABORT)
                {
                    MessageBox.Show(Properties.Resources.PPA_LOGCOLLECT_SEND_MAIL_FAILED, MainWindow.title);
                }
            }
            catch (DllNotFoundException)
            {
                // Raised when MAPI32.DLL cannot be loaded, shown to the user as a missing mail
                // client.
                MessageBox.Show(Properties.Resources.PPA_LOGCOLLECT_NO_MAIL_CLIENT, MainWindow.title);
            }
            finally
            {
                // DestroyStructure frees the ANSI strings that StructureToPtr allocated inside
                // each block; only after that are the blocks themselves freed.
                Marshal.DestroyStructure(recips, typeof(MapiRecipDesc));
                Marshal.DestroyStructure(files, typeof(MapiFileDesc));
                Marshal.FreeHGlobal(recips);
                Marshal.FreeHGlobal(files);
            }
        }
    }
}
