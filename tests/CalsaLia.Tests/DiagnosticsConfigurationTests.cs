using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Properties;
using CalsaLia.ViewCommand;
using CalsaLia.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// The Utopia page's Diagnostics and Configuration items, from the request their command leaves with the device
    /// to the reply in the user's file and the toast that says how it went. The file dialogs and the processing
    /// dialog are WPF and are not run; the OSD check box lives in UtopiaViewModel, which Mono cannot build.
    /// </summary>
    public class DiagnosticsConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file. File.Delete
        /// does not throw when the file was never written.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "diagnostics-" + Guid.NewGuid().ToString("N"));
        private readonly List<ToastWindowPopupMessage> toasts = new List<ToastWindowPopupMessage>();
        private readonly UtopiaUnderTest utopia = new UtopiaUnderTest();

        public DiagnosticsConfigurationTests()
        {
            // Only the texts of these items: other tests' toasts come on their own threads.
            string[] texts = { Resources.LABEL_TIP_SAVELOG_SUCCEED, Resources.LABEL_TIP_SAVELOG_FAILED,
                Resources.LABEL_TIP_EXPORTCONFIG_SUCCEED, Resources.LABEL_TIP_EXPORTCONFIG_FAILED,
                Resources.LABEL_TIP_IMPORTCONFIG_SUCCEED, Resources.LABEL_TIP_IMPORTCONFIG_FAILED };
            Messenger.Default.Register<ToastWindowPopupMessage>(this, m =>
            {
                if (texts.Contains(m.Message))
                {
                    toasts.Add(m);
                }
            });
        }

        public void Dispose()
        {
            // Unregistering keeps later tests' toasts from reaching this instance.
            Messenger.Default.Unregister(this);
            File.Delete(file);
        }

        [Fact]
        public void DeviceLogIsAskedForAndItsTextSaved()
        {
            new GetLogCommand().SaveLog(utopia, file);

            string msgId = Pending("UTOPIA_GET UTOPIA_SYSTEM_LOG");
            // Non-ASCII text checks that the reply is decoded and written as UTF-8.
            string log = "boot ok\nmic réglé\n";
            utopia.Answer(HighEndDeviceTests.Reply("200", msgId, 0, Encoding.UTF8.GetBytes(log)));

            Assert.Equal(log, File.ReadAllText(file));
            AssertToast(Resources.LABEL_TIP_SAVELOG_SUCCEED);
        }

        [Fact]
        public void ExportedConfigurationKeepsTheBytesTheDeviceSent()
        {
            new ExportToLocalFileCommand().Export(utopia, file);

            string msgId = Pending("UTOPIA_GET UTOPIA_CONFIG");
            // The file is compared as bytes, so any re-encoding of the reply fails the test.
            byte[] config = Encoding.UTF8.GetBytes("room_name=Salle réunion\n");
            utopia.Answer(HighEndDeviceTests.Reply("200", msgId, 1, config));

            Assert.Equal(config, File.ReadAllBytes(file));
            AssertToast(Resources.LABEL_TIP_EXPORTCONFIG_SUCCEED);
        }

        [Fact]
        public void ImportedConfigurationIsPutAndItsAcceptanceSaid()
        {
            new ImportFromLocalFileCommand().Import(utopia, "room_name=Salle réunion\n");

            string msgId = Pending("UTOPIA_PUT UTOPIA_CONFIG");
            utopia.Answer(HighEndDeviceTests.Reply("200", msgId, 0, new byte[0]));

            AssertToast(Resources.LABEL_TIP_IMPORTCONFIG_SUCCEED);
        }

        [Fact]
        public void AudioRecordingIsSavedOnceItHasAllCome()
        {
            List<OP_NOTIFY_DATA_TYPE> events = new List<OP_NOTIFY_DATA_TYPE>();
            // Attached before the command, so the first notice is not missed.
            utopia.OnCYDEZODeviceAsyncInputReport += (sender, args) => events.Add(args.DataType);
            new StartAudioTestCommand().SaveRecording(utopia, file);

            string msgId = Pending("UTOPIA_GET UTOPIA_AUDIO_DIAG_FILE");
            byte[] recording = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            utopia.Answer(HighEndDeviceTests.Reply("200", msgId, 1, recording));

            // The header's notice (the processing dialog's "saving") comes first and writes nothing.
            Assert.Equal(new List<OP_NOTIFY_DATA_TYPE> { OP_NOTIFY_DATA_TYPE.UTOPIA_NOTIFY_DATA_RESPONSE_COMMING, OP_NOTIFY_DATA_TYPE.UTOPIA_NOTIFY_DATA_RESPONSE_DATA_READY }, events);
            Assert.Equal(recording, File.ReadAllBytes(file));
            // The recording reports success with the save-log text.
            AssertToast(Resources.LABEL_TIP_SAVELOG_SUCCEED);
        }

        #region Helpers

        private string Pending(string request)
        {
            // Exactly one request is outstanding. Its key is the message id the reply must carry.
            KeyValuePair<string, string> pending = Assert.Single(utopia.Pending);
            Assert.Equal(request, pending.Value);
            return pending.Key;
        }

        private void AssertToast(string message)
        {
            // Exactly one of the filtered toasts, with Success set.
            ToastWindowPopupMessage toast = Assert.Single(toasts);
            Assert.True(toast.Success);
            Assert.Equal(message, toast.Message);
        }

        #endregion
    }
}
