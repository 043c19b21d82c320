using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceUpgrade.WhiteUpgrade
{
    /// <summary>
    /// Reads the files of a cabinet (.cab) with the Windows cabinet API (SetupIterateCabinet).
    /// The files are expanded into a temporary folder, read into memory and deleted; Dispose removes the folder.
    /// </summary>
    public class CabExtractor : IDisposable
    {
        #region Win32 (setupapi.dll)

        private const uint SPFILENOTIFY_CABINETINFO = 0x00000010;
        private const uint SPFILENOTIFY_FILEINCABINET = 0x00000011;
        private const uint SPFILENOTIFY_NEEDNEWCABINET = 0x00000012;
        private const uint SPFILENOTIFY_FILEEXTRACTED = 0x00000013;
        private const uint FILEOP_DOIT = 1;
        private const uint NO_ERROR = 0;
        private const uint ERROR_FILE_NOT_FOUND = 2;
        private const int MAX_PATH = 260;

        private delegate uint PSP_FILE_CALLBACK(IntPtr context, uint notification, IntPtr param1, IntPtr param2);

        [DllImport("setupapi.dll", EntryPoint = "SetupIterateCabinetW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupIterateCabinet(string cabinetFile, uint reserved, PSP_FILE_CALLBACK msgHandler, IntPtr context);

        /// <summary>
        /// FILE_IN_CABINET_INFO_W; only FullTargetName is written back, at its own offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FILE_IN_CABINET_INFO
        {
            public IntPtr NameInCabinet;
            public uint FileSize;
            public uint Win32Error;
            public ushort DosDate;
            public ushort DosTime;
            public ushort DosAttribs;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string FullTargetName;
        }

        /// <summary>
        /// FILEPATHS_W.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FILEPATHS
        {
            public IntPtr Target;
            public IntPtr Source;
            public uint Win32Error;
            public uint Flags;
        }

        #endregion

        #region Fields

        private readonly string cabPath;
        private readonly string tempFolder;

        #endregion

        #region Constructor

        public CabExtractor(string cabPath)
        {
            this.cabPath = cabPath;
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
            List<KeyValuePair<string, string>> extracted = new List<KeyValuePair<string, string>>();
            string currentName = null;

            PSP_FILE_CALLBACK callback = (context, notification, param1, param2) =>
            {
                switch (notification)
                {
                    case SPFILENOTIFY_FILEINCABINET:
                        currentName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(param1));
                        string target = Path.Combine(tempFolder, extracted.Count.ToString());
                        char[] chars = (target + "\0").ToCharArray();
                        Marshal.Copy(chars, 0, param1 + Marshal.OffsetOf(typeof(FILE_IN_CABINET_INFO), "FullTargetName").ToInt32(), chars.Length);
                        return FILEOP_DOIT;
                    case SPFILENOTIFY_FILEEXTRACTED:
                        FILEPATHS paths = (FILEPATHS)Marshal.PtrToStructure(param1, typeof(FILEPATHS));
                        if (paths.Win32Error == NO_ERROR)
                        {
                            extracted.Add(new KeyValuePair<string, string>(currentName, Marshal.PtrToStringUni(paths.Target)));
                        }
                        else
                        {
                            LogHelper.Warn("CabExtractor: {0} not extracted, error {1}", currentName, paths.Win32Error);
                        }
                        return NO_ERROR;
                    case SPFILENOTIFY_NEEDNEWCABINET:
                        return ERROR_FILE_NOT_FOUND;
                    default:
                        return NO_ERROR;
                }
            };

            bool done = SetupIterateCabinet(cabPath, 0, callback, IntPtr.Zero);
            int error = Marshal.GetLastWin32Error();
            GC.KeepAlive(callback);
            if (!done)
            {
                LogHelper.Error("CabExtractor: cannot read {0}, error {1}", cabPath, error);
                onFile(null, Path.GetFileName(cabPath));
                return;
            }

            foreach (KeyValuePair<string, string> file in extracted)
            {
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
