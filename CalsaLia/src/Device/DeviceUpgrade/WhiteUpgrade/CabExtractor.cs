/*
 * Reads every file of a cabinet archive into memory. The constructor picks a temporary folder with
 * a unique name. ExtractCabFilesToMemory creates that folder and walks the cabinet with
 * SetupIterateCabinet; its callback sends each entry to a numbered path in the folder and records
 * the ones that were written. It then reads each recorded file, deletes it and hands its bytes and
 * cabinet name to the caller. Dispose removes the folder and anything left in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceUpgrade.WhiteUpgrade
{
    /// <summary>
    /// Reads the files of a cabinet (.cab) with the Windows cabinet API (SetupIterateCabinet).
    /// The files are expanded into a temporary folder, read into memory and deleted; Dispose removes the folder.
    /// </summary>
    public class CabExtractor : IDisposable
    {
        #region Fields

        private readonly string cabPath;
        private readonly string tempFolder;

        #endregion

        #region Constructor

        public CabExtractor(string cabPath)
        {
            this.cabPath = cabPath;
            // The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
            // folder and two extractors never share files.
            tempFolder = Path.Combine(Path.GetTempPath(), "CalsaLia_cab_" + Guid.NewGuid().ToString("N"));
        }

        #endregion

        #region Extraction

        /// <summary>
        /// Hands the bytes and the name of every file in the cabinet to onFile, one call a file.
        /// When the cabinet cannot be read, onFile gets null data once.
        /// </summary>
        public void ExtractCabFilesToMemory(Action<byte[], string> onFile)
        {
            Directory.CreateDirectory(tempFolder);
            // Holds pairs of cabinet name and extracted path, in the order the callback reports
            // them; the lambda captures this list and currentName.
            List<KeyValuePair<string, string>> extracted = new List<KeyValuePair<string, string>>();
            // Set on FILEINCABINET and read on the FILEEXTRACTED that follows, so each log line
            // and list entry pairs a path with the name reported just before it.
            string currentName = null;

            Win32Api.PSP_FILE_CALLBACK callback = (context, notification, param1, param2) =>
            {
                switch (notification)
                {
                    case Win32Api.SPFILENOTIFY_FILEINCABINET:
                        // The first field of the structure that param1 points to is a pointer to
                        // the file's name in the cabinet.
                        currentName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(param1));
                        // Files are named by how many have succeeded so far ("0", "1", ...), so
                        // cabinet names with folders or duplicates cannot collide; a failed file
                        // is not counted and the next file reuses its number.
                        string target = Path.Combine(tempFolder, extracted.Count.ToString());
                        char[] chars = (target + "\0").ToCharArray();
                        // Writes the path and its terminating null as UTF-16 into the
                        // FullTargetName buffer of the structure the API passed in; FILEOP_DOIT
                        // then makes the API expand the file there.
                        Marshal.Copy(chars, 0, param1 + Marshal.OffsetOf(typeof(Win32Api.FILE_IN_CABINET_INFO), "FullTargetName").ToInt32(), chars.Length);
                        return Win32Api.FILEOP_DOIT;
                    case Win32Api.SPFILENOTIFY_FILEEXTRACTED:
                        Win32Api.FILEPATHS paths = (Win32Api.FILEPATHS)Marshal.PtrToStructure(param1, typeof(Win32Api.FILEPATHS));
                        if (paths.Win32Error == Win32Api.NO_ERROR)
                        {
                            extracted.Add(new KeyValuePair<string, string>(currentName, Marshal.PtrToStringUni(paths.Target)));
                        }
                        else
                        {
                            LogHelper.Warn("CabExtractor: {0} not extracted, error {1}", currentName, paths.Win32Error);
                        }
                        return Win32Api.NO_ERROR;
                    case Win32Api.SPFILENOTIFY_NEEDNEWCABINET:
                        // Refuses to continue into a following cabinet, so only this cabinet's
                        // contents are extracted.
                        return Win32Api.ERROR_FILE_NOT_FOUND;
                    default:
                        return Win32Api.NO_ERROR;
                }
            };

            bool done = Win32Api.SetupIterateCabinet(cabPath, 0, callback, IntPtr.Zero);
            // Read at once after the call, before another call can overwrite the last error.
            int error = Marshal.GetLastWin32Error();
            // Keeps the delegate reachable until the native call has returned, so the GC cannot
            // collect it while native code still holds its function pointer.
            GC.KeepAlive(callback);
            if (!done)
            {
                LogHelper.Error("CabExtractor: cannot read {0}, error {1}", cabPath, error);
                // On failure the caller gets a single call with null data and the cabinet's file
                // name, so onFile must accept null.
                onFile(null, Path.GetFileName(cabPath));
                return;
            }

            foreach (KeyValuePair<string, string> file in extracted)
            {
                // An IO exception here reaches the caller; files not yet delivered stay in the
                // folder until Dispose.
                byte[] data = File.ReadAllBytes(file.Value);
                File.Delete(file.Value);
                LogHelper.Debug("CabExtractor: {0}, {1} bytes", file.Key, data.Length);
                onFile(data, file.Key);
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            try
            {
                if (Directory.Exists(tempFolder))
                {
                    // Errors are logged, not thrown, so Dispose does not fail the caller.
                    Directory.Delete(tempFolder, true);
                }
            }
            catch (Exception e)
            {
                LogHelper.Exception(e);
            }
        }

        #endregion
    }
}
