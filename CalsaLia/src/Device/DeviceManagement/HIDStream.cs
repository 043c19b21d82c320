/*
 * Wraps an already-open HID device handle in a FileStream and exchanges fixed-size reports through
 * it. OpenStream must succeed before Write or the reads can do anything, and it uses one
 * FileStream for both directions. Write pads each outgoing report to the output report length in a
 * reusable buffer. Read and ReadAsync fill one shared input buffer and return that same array, so
 * each call overwrites what an earlier call returned. CloseStream and Dispose close the stream and
 * dispose the token source and the two handles created in the constructor.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Threading.Tasks;
using CalsaLia.Win32ApiWrap;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceManagement
{
    public class HIDStream
    {
        private FileStream fileStream = null;
        private SafeFileHandle safeFileHandle = null;
        private FileStream outputFileStream = null;
        private SafeFileHandle outputSafeFileHandle = null;
        private readonly CancellationTokenSource cancelTokenSource;
        private readonly string serialNumber;
        private readonly string deviceID;
        /// <summary>
        /// Allocated once at the input report length and handed back to callers by Read and
        /// ReadAsync instead of a copy.
        /// </summary>
        private byte[] inputReportdata;
        private byte[] outputReportdata;
        private readonly int inputReportByteLength; 
        private readonly int outputReportByteLength; 
        public HIDStream(string deviceID,string serialNumber,
                        int inputReportByteLength,
                         int outputReportByteLength)
        {
            if (string.IsNullOrEmpty(deviceID))
            {
                throw new ArgumentException("deviceID");
            }
            this.serialNumber = serialNumber;
            cancelTokenSource = new CancellationTokenSource();
            // Both handles start invalid and do not own their handle, so disposing them never
            // closes an operating system handle.
            safeFileHandle = new SafeFileHandle(Win32Api.InvalidHandleValue,false);
            outputSafeFileHandle = new SafeFileHandle(Win32Api.InvalidHandleValue,false);
            this.deviceID = deviceID;
            this.inputReportByteLength = inputReportByteLength;
            inputReportdata = new byte[this.inputReportByteLength];
            this.outputReportByteLength = outputReportByteLength;
            outputReportdata = new byte[outputReportByteLength];
        }

        public void Dispose()
        {
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
            
            if (outputFileStream != null)
            {
                outputFileStream.Close();
                outputFileStream = null;
            }
            cancelTokenSource.Dispose();
            safeFileHandle.Dispose();
            outputSafeFileHandle.Dispose();
        }
        public bool IsStreamOpened()
        {
            if (fileStream!=null)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        public bool OpenStream(SafeFileHandle shandle)
        {
            bool ret = false;
            if (shandle.IsInvalid || shandle.IsClosed)
            {
                ret = false;
            }
            else
            {
                try
                {
                    // The stream is opened asynchronous, so the caller's handle must have been
                    // opened for overlapped I/O; if the constructor throws, the error is logged
                    // and false is returned.
                    fileStream = new FileStream(shandle, FileAccess.ReadWrite,this.inputReportByteLength,true);
                    // Input and output share one stream object, so closing either field closes the
                    // device stream for both directions.
                    outputFileStream = fileStream;
                    ret = true;
                    LogHelper.Info("open stream succeed");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("open stream failed"+ex.Message);
                }
            }
            return ret;

        }
        
        /// <summary>
        /// Performs the same release steps as Dispose.
        /// </summary>
        public void CloseStream()
        {
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
            if (outputFileStream != null)
            {
                outputFileStream.Close();
                outputFileStream = null;
            }
            cancelTokenSource.Dispose();
            safeFileHandle.Dispose();
            outputSafeFileHandle.Dispose();
        }

        public bool Write(byte[] data, int length = -1)
        {
            bool ret = false;
            // A length of -1 means the whole data array.
            if(-1 == length && data != null)
            {
                length = data.Length;
            }
            // Reports longer than the output report length, empty data or a missing stream make
            // the call return false without writing.
            if (outputFileStream != null && data != null && length > 0 && length <= outputReportByteLength)
            {
                // Zeroing first pads short reports: with an output length of 65 and 3 data bytes,
                // bytes 3 to 64 are zero and all 65 bytes are written.
                Array.Clear(outputReportdata, 0, this.outputReportByteLength);
                // Math.Min keeps the copy inside data when length is larger than the array.
                Array.Copy(data, outputReportdata, Math.Min(length, data.Length));
                try 
                {
                    // Only the first 12 bytes at most are logged.
                    LogHelper.Debug(string.Format("OUT Report:{0}", BitConverter.ToString(outputReportdata.Take(length < 12 ? length : 12).ToArray())));
                    outputFileStream.Write(outputReportdata, 0, this.outputReportByteLength);
                    outputFileStream.Flush();
                    ret = true;
                }
                catch (Exception ex)
                {
                    // I/O and cancellation failures become a false result, and every other
                    // exception is rethrown.
                    if(ex is IOException || ex is OperationCanceledException)
                    {
                        ret = false;
                        LogHelper.Error(string.Format("Error: {0}. Write failed for OUTPUT report {1}", ex.Message, BitConverter.ToString(outputReportdata.Take(length < 12 ? length : 12).ToArray())));
                        return ret;
                    }
                    else
                    {
                        throw; 
                    }
                }
                
            }
            return ret;
        }
        /// <summary>
        /// Does one read into the shared buffer and ignores the byte count, so with no readable
        /// stream the previous contents are returned unchanged.
        /// </summary>
        public byte[] Read()
        {
            if (fileStream != null)
            {
                if (fileStream.CanRead)
                {
                    fileStream.Read(inputReportdata, 0, this.inputReportdata.Length);
                }
            }
            return this.inputReportdata;
        }
        
        /// <summary>
        /// Keeps reading until the array is full: for a 10-byte array, reads of 4 and then 6 bytes
        /// move offset to 4 and then 10. It needs an open stream.
        /// </summary>
        public void Read(byte[] data)
        {
            int offset = 0;
            int size = data.Length;
            while(offset != size)
            {
                int currentRead = fileStream.Read(data, offset, size-offset);
                if (currentRead == 0)
                {
                    // A zero-byte read means the stream ended before the array was full.
                    throw new EndOfStreamException();
                }
                offset += currentRead;
            }
        }

        public async Task<byte[]> ReadAsync(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                // Clearing first makes a null token source or a failed read return an all-zero
                // report.
                Array.Clear(this.inputReportdata, 0, this.inputReportdata.Length);
                if(cancellationTokenSource == null)
                {
                    return this.inputReportdata;
                }
                await fileStream.ReadAsync(inputReportdata, 0, inputReportdata.Length, cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {  
                LogHelper.Debug("In Report read error : {0}", ex.Message);
                // Any read failure releases the whole object, so later reads on it find no stream.
                this.Dispose();
                return this.inputReportdata;
            }
            cancellationTokenSource = null;
            if (null != deviceID)
            {

                // Incoming reports are logged only when the device ID does not contain the Slash
                // product ID in hexadecimal.
                if (!deviceID.Contains(((int)USBProductId.Slash).ToString("X")))
                {
                    LogHelper.Debug(string.Format(" IN Report:{0}", BitConverter.ToString(inputReportdata.Take(inputReportdata.Length < 12 ? inputReportdata.Length : 12).ToArray())));
                }
            }
            return this.inputReportdata;
        }
    }
}
