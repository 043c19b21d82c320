/*
 * Runs DfuUpgrader against FirmwareServer, an HttpListener on a free loopback port that serves
 * byte arrays by path, so checks and downloads go over real HTTP. Record collects
 * OnUpgradeStateChange events and asserts their sender. CheckedUpgrader serves rom.json and the
 * image and checks the server first; the upgrade tests start from such an upgrader. DfuFile wraps
 * a payload in a DFU suffix with a correct CRC, so a byte corrupted afterwards exercises the CRC
 * checks. The last region calls DfuUtil's CRC, suffix and payload functions directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using Xunit;
using DfuFileSize = CalsaLia.Device.DeviceUpgrade.StandardUpgrade.DfuFileSize;

namespace CalsaLia.Tests
{
    /// <summary>
    /// The DFU upgrader's check, download and validation against a firmware server on 127.0.0.1.
    /// </summary>
    public class DfuUpgraderTests
    {
        #region Check

        [Fact]
        public async Task CheckReadsTheServerRomInfoAndComparesTheVersion()
        {
            // The comparison itself is VersionUtil's (VersionUtilTests); here a newer server version is found newer.
            using (FirmwareServer server = new FirmwareServer())
            {
                // No download follows, so the md5 "00" is only a placeholder.
                server.Files["/rom.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2.0\",\"URL\":\"" + server.Url("/image.dfu") + "\",\"md5\":\"00\"}");
                DfuUpgrader upgrader = NewUpgrader();
                List<FirmwareCheckingEventArgs> events = new List<FirmwareCheckingEventArgs>();
                // The handler is attached before the call, so the in-progress event is caught too.
                upgrader.OnCheckingFirmwareStateChangeN += (sender, args) => events.Add(args);

                await upgrader.CheckNewFirmwareFromServerN(ProductType.Slash, server.Url("/rom.json"), "SN1", "0102", false);

                // Exactly two state events must arrive, in this order.
                Assert.Equal(new[] { FirmwareUpgradeState.CheckingInProgress, FirmwareUpgradeState.CheckedDone }, events.Select(e => e.upgradeState).ToArray());
                Assert.Equal(FirmwareUpgradeState.CheckedDone, upgrader.CurrentUpgradeStage);
                Assert.Equal(server.Url("/image.dfu"), upgrader.RomInfoFromServer.URL);
                Assert.True(upgrader.RomInfoFromServer.isNewerVersion);
                // Assert.Same: the last event hands out the very ServerRomInfo object the upgrader
                // keeps.
                Assert.Same(upgrader.RomInfoFromServer, events.Last().ServerRomInfo);
            }
        }

        [Fact]
        public async Task CheckOfAnUnreachableServerEndsInCheckingError()
        {
            USBHIDDevice device = NewDevice();
            DfuUpgrader upgrader = new DfuUpgrader(device);
            List<FirmwareCheckingEventArgs> events = new List<FirmwareCheckingEventArgs>();
            upgrader.OnCheckingFirmwareStateChange += (sender, args) => events.Add(args);

            // FreePort returns a port whose probe listener has already stopped, so nothing answers
            // there and the request fails.
            await upgrader.CheckNewFirmwareFromServer(device, false, "http://127.0.0.1:" + FirmwareServer.FreePort() + "/rom.json");

            Assert.Equal(FirmwareUpgradeState.CheckingError, events.Last().upgradeState);
            Assert.Equal(FirmwareUpgradeState.CheckingError, upgrader.CurrentUpgradeStage);
            Assert.Null(upgrader.RomInfoFromServer);
        }

        #endregion

        #region Download

        [Fact]
        public async Task DownloadReturnsTheImageWhenItsMd5Matches()
        {
            // The payload is 0 to 255 repeating for 5000 bytes. With the 16-byte suffix the served
            // file is 5016 bytes, and the MD5 is taken over all of it.
            byte[] image = DfuFile(Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            using (FirmwareServer server = new FirmwareServer())
            {
                server.Files["/image.dfu"] = image;
                DfuUpgrader upgrader = NewUpgrader();
                List<FirmwareUpgradeEventArgs> events = Record(upgrader);

                byte[] downloaded = await upgrader.DownloadFirmwareImage(RomInfo(server, Md5(image)));

                Assert.Equal(image, downloaded);
                Assert.Equal(FirmwareUpgradeState.DownloadInProgress, events.First().Type);
                FirmwareUpgradeEventArgs done = events.Single(e => e.Type == FirmwareUpgradeState.DownloadDone);
                // ReceivedBytes counts the whole file, 5016 here, suffix included.
                Assert.Equal(image.Length, done.ReceivedBytes);
                Assert.Equal(FirmwareUpgradeState.MD5ValidateSucceed, events.Last().Type);
                // The events report the device's serial, SN1 from NewDevice.
                Assert.Equal("SN1", events.Last().SerialNumber);
                Assert.False(upgrader.isInProgress);
            }
        }

        [Fact]
        public async Task DownloadWithAWrongMd5ReturnsNull()
        {
            using (FirmwareServer server = new FirmwareServer())
            {
                server.Files["/image.dfu"] = DfuFile(new byte[100]);
                DfuUpgrader upgrader = NewUpgrader();
                List<FirmwareUpgradeEventArgs> events = Record(upgrader);

                // The expected MD5 is that of one zero byte, so it cannot match the served
                // 116-byte file.
                byte[] downloaded = await upgrader.DownloadFirmwareImage(RomInfo(server, Md5(new byte[1])));

                Assert.Null(downloaded);
                Assert.Equal(FirmwareUpgradeState.MD5ValidateFailed, events.Last().Type);
                Assert.Equal(FirmwareUpgradeState.MD5ValidateFailed, upgrader.CurrentUpgradeStage);
                Assert.False(upgrader.isInProgress);
            }
        }

        [Fact]
        public async Task CancelDuringTheDownloadEndsInDownloadCancel()
        {
            using (FirmwareServer server = new FirmwareServer())
            {
                DfuUpgrader upgrader = NewUpgrader();
                List<FirmwareUpgradeEventArgs> events = Record(upgrader);
                // The first received bytes cancel the download; the server then stalls.
                upgrader.OnUpgradeStateChange += (sender, args) =>
                {
                    // ReceivedBytes > 0 waits for some of the 4096 bytes /stall sends, so the
                    // cancel hits a transfer in flight.
                    if (args.Type == FirmwareUpgradeState.DownloadInProgress && args.ReceivedBytes > 0)
                    {
                        upgrader.CancelDownloadByResume();
                    }
                };

                // /stall promises 1,000,000 bytes and then holds the connection for up to 20 s, so
                // only the cancel can end this download and the md5 is never used.
                byte[] downloaded = await upgrader.DownloadFirmwareImage(RomInfo(server, "00", "/stall"));

                Assert.Null(downloaded);
                Assert.Equal(FirmwareUpgradeState.DownloadCancel, events.Last().Type);
                Assert.False(upgrader.isInProgress);
            }
        }

        [Fact]
        public async Task CancelAsTheDownloadEndsEndsInDownloadCancel()
        {
            byte[] image = DfuFile(new byte[5000]);
            using (FirmwareServer server = new FirmwareServer())
            {
                server.Files["/image.dfu"] = image;
                DfuUpgrader upgrader = NewUpgrader();
                List<FirmwareUpgradeEventArgs> events = Record(upgrader);
                // The last progress cancels; raised at once, it comes after the last bytes and before the transfer completes.
                upgrader.OnUpgradeStateChange += (sender, args) =>
                {
                    // Percentage 100 is the last progress event, raised once all 5016 bytes have
                    // arrived.
                    if (args.Type == FirmwareUpgradeState.DownloadInProgress && args.Percentage == 100)
                    {
                        upgrader.CancelDownloadByResume();
                    }
                };

                // The download starts on a pool thread with InlineContext current. Whatever
                // DownloadFirmwareImage posts to that captured context runs at once on the posting
                // thread, so the handler's cancel lands before the completion is handled.
                byte[] downloaded = await Task.Run(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new InlineContext());
                    try
                    {
                        return upgrader.DownloadFirmwareImage(RomInfo(server, Md5(image)));
                    }
                    finally
                    {
                        // This runs when the call hands back its task, which can be before the
                        // download ends. Continuations that captured InlineContext keep using it;
                        // only the pool thread is returned without it.
                        SynchronizationContext.SetSynchronizationContext(null);
                    }
                });

                // All bytes arrived and the MD5 would match, yet the cancel decides the result.
                Assert.Null(downloaded);
                Assert.Equal(FirmwareUpgradeState.DownloadCancel, events.Last().Type);
                Assert.False(upgrader.isInProgress);
            }
        }

        #endregion

        #region Upgrade

        [Fact]
        public async Task UpgradeValidatesTheDownloadedImageAndDetaches()
        {
            byte[] image = DfuFile(new byte[300]);
            using (FirmwareServer server = new FirmwareServer())
            {
                // CheckedUpgrader serves this image with its MD5 and checks the server first.
                DfuUpgrader upgrader = await CheckedUpgrader(server, image);
                // Recording starts after the check, so only upgrade events are seen.
                List<FirmwareUpgradeEventArgs> events = Record(upgrader);

                Assert.True(await upgrader.UpgradeDevice(false));

                // This USB interface has no DFU runtime handle here, so DETACH is not sent; the wait for the DFU interface starts.
                Assert.Equal(new[] { FirmwareUpgradeState.DownloadDone, FirmwareUpgradeState.MD5ValidateSucceed, FirmwareUpgradeState.CrcValidateSucceed, FirmwareUpgradeState.Detach },
                    events.Select(e => e.Type).Where(t => t != FirmwareUpgradeState.DownloadInProgress).ToArray());
                // isInProgress stays true because the upgrade is still waiting for the DFU
                // interface, which never appears here.
                Assert.True(upgrader.isInProgress);
            }
        }

        [Fact]
        public async Task UpgradeRejectsAnImageWithABadDfuCrc()
        {
            byte[] image = DfuFile(new byte[300]);
            // The byte is flipped before CheckedUpgrader takes the MD5. The MD5 therefore matches,
            // and only the DFU CRC, which was computed over the unflipped bytes, fails.
            image[10] ^= 0xFF;
            using (FirmwareServer server = new FirmwareServer())
            {
                DfuUpgrader upgrader = await CheckedUpgrader(server, image);
                List<FirmwareUpgradeEventArgs> events = Record(upgrader);

                Assert.False(await upgrader.UpgradeDevice(false));

                Assert.Equal(FirmwareUpgradeState.CrcValidateFailed, events.Last().Type);
                Assert.False(upgrader.isInProgress);
            }
        }

        [Fact]
        public async Task LocalUpgradeWithACorruptedFileFailsAndClearsTheLocalFlag()
        {
            // Each run gets a fresh folder under the temp path, and finally deletes it with its
            // contents.
            string folder = Path.Combine(Path.GetTempPath(), "DfuUpgraderTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                byte[] image = DfuFile(new byte[64]);
                // Flipping the lowest bit of the last byte changes the stored CRC, so the suffix
                // check fails.
                image[image.Length - 1] ^= 0x01;
                string path = Path.Combine(folder, "image.dfu");
                File.WriteAllBytes(path, image);
                DfuUpgrader upgrader = NewUpgrader();
                // TrySetResult keeps only the first event type, so the asserts below check that a
                // CRC failure is the first state raised.
                TaskCompletionSource<FirmwareUpgradeState> end = new TaskCompletionSource<FirmwareUpgradeState>();
                upgrader.OnUpgradeStateChange += (sender, args) => end.TrySetResult(args.Type);
                upgrader.LocalFilePath = path;
                // IsLocalUpdate is static and shared by every upgrader; the failure is expected to
                // clear it.
                DfuUtil.IsLocalUpdate = true;

                // The call is not awaited, so its outcome is seen only through the event.
                upgrader.UpgradeDeviceFromLocalFile();

                // WhenAny returns end.Task only if an event arrived within 10 s, so a hang fails
                // the test instead of blocking it.
                Assert.Same(end.Task, await Task.WhenAny(end.Task, Task.Delay(10000)));
                Assert.Equal(FirmwareUpgradeState.CrcValidateFailed, await end.Task);
                Assert.False(DfuUtil.IsLocalUpdate);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        #endregion

        #region DFU file

        [Fact]
        public void DfuCrcIsDfuUtilsCrc32WithoutTheFinalInversion()
        {
            // The CRC-32 check value of "123456789" is 0xCBF43926; dfu-util stores it without the final XOR.
            Assert.Equal(~0xCBF43926u, DfuUtil.Crc32(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void DfuSuffixOfAGoodFileGivesTheSizesAndThePayload()
        {
            // i * 7 wraps in the byte cast: for example, i = 37 gives 259, which is stored as 3.
            byte[] payload = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
            byte[] image = DfuFile(payload);
            DfuFileSize size = new DfuFileSize();

            Assert.True(DfuUtil.CheckDfuSuffix(image, size));

            // For this 216-byte file, total is the whole length, the suffix is 16 bytes with no
            // prefix, and GetPayload returns the 200 bytes before the suffix.
            Assert.Equal(image.Length, size.total);
            Assert.Equal(16, size.suffix);
            Assert.Equal(0, size.prefix);
            Assert.Equal(payload, DfuUtil.GetPayload(image, size));
        }

        [Fact]
        public void DfuSuffixOfACorruptedFileIsRejected()
        {
            byte[] image = DfuFile(new byte[50]);
            // The suffix stays well formed, but its CRC no longer matches the bytes.
            image[0] ^= 0x5A;

            Assert.False(DfuUtil.CheckDfuSuffix(image, new DfuFileSize()));
        }

        [Fact]
        public void DfuSuffixOfAFileWithoutSuffixIsRejected()
        {
            // 10 bytes are shorter than a 16-byte suffix; 64 zero bytes are long enough but hold
            // no UFD signature.
            Assert.False(DfuUtil.CheckDfuSuffix(new byte[10], new DfuFileSize()));
            Assert.False(DfuUtil.CheckDfuSuffix(new byte[64], new DfuFileSize()));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Serves image with its MD5 and a newer version, and returns an upgrader that has checked that server.
        /// </summary>
        private static async Task<DfuUpgrader> CheckedUpgrader(FirmwareServer server, byte[] image)
        {
            // The MD5 is taken over the image as passed, so an image corrupted before this call
            // still has a matching MD5.
            server.Files["/rom.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2.0\",\"URL\":\"" + server.Url("/image.dfu") + "\",\"md5\":\"" + Md5(image) + "\"}");
            server.Files["/image.dfu"] = image;
            DfuUpgrader upgrader = NewUpgrader();
            // Product, serial and revision equal NewDevice's values.
            await upgrader.CheckNewFirmwareFromServerN(ProductType.Slash, server.Url("/rom.json"), "SN1", "0102", false);
            return upgrader;
        }

        private static DfuUpgrader NewUpgrader()
        {
            return new DfuUpgrader(NewDevice());
        }

        private static USBHIDDevice NewDevice()
        {
            return new USBHIDDevice(DeviceMode.Noraml)
            {
                SerialNumber = "SN1",
                Revision = "0102",
                ProductType = ProductType.Slash
            };
        }

        private static List<FirmwareUpgradeEventArgs> Record(DfuUpgrader upgrader)
        {
            List<FirmwareUpgradeEventArgs> events = new List<FirmwareUpgradeEventArgs>();
            upgrader.OnUpgradeStateChange += (sender, args) =>
            {
                // Every event must come from the upgrader itself.
                Assert.Same(upgrader, sender);
                // Adds are locked because events may come from more than one thread.
                lock (events)
                {
                    events.Add(args);
                }
            };
            return events;
        }

        private static ServerRomInfo RomInfo(FirmwareServer server, string md5, string path = "/image.dfu")
        {
            return new ServerRomInfo { version = "2.0", URL = server.Url(path), md5 = md5 };
        }

        internal static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Lowercase hex with no dashes (32 characters), the same form given to the
                // rom.json md5 field.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// payload + DFU 1.0 suffix (bcdDevice, idProduct, idVendor, bcdDFU, "UFD", bLength 16, dwCRC).
        /// </summary>
        internal static byte[] DfuFile(byte[] payload)
        {
            List<byte> file = new List<byte>(payload);
            // Little-endian bcdDevice 0xFFFF, idProduct 0x3001, idVendor 0x095D and bcdDFU 0x0100,
            // then the signature bytes U F D and bLength 16.
            file.AddRange(new byte[] { 0xFF, 0xFF, 0x01, 0x30, 0x5D, 0x09, 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 });
            byte[] bytes = file.ToArray();
            // The CRC covers the payload and those 12 bytes and is appended as 4 bytes, completing
            // the 16-byte suffix.
            file.AddRange(BitConverter.GetBytes(DfuUtil.Crc32(bytes, bytes.Length)));
            return file.ToArray();
        }

        /// <summary>
        /// Runs what is posted to it at once, on the posting thread.
        /// </summary>
        private sealed class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                // Runs the callback synchronously instead of queueing it.
                d(state);
            }
        }

        #endregion
    }

    /// <summary>
    /// A firmware server on 127.0.0.1: serves Files by path; "/stall" sends a part of a long body and then waits.
    /// </summary>
    internal sealed class FirmwareServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ManualResetEventSlim stop = new ManualResetEventSlim();
        /// <summary>
        /// The port is picked once, at construction; Url and the listener prefix both use it.
        /// </summary>
        private readonly int port = FreePort();

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public FirmwareServer()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Start comes before the accept loop, so the server takes requests as soon as the
            // constructor returns.
            Task.Run(() => Serve());
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + port + path;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the probe is stopped so the
            // HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }

        public void Dispose()
        {
            // Setting stop first releases any /stall answer waiting on it, so that answer aborts
            // now rather than after 20 s.
            stop.Set();
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Close has stopped the listener, which ends the loop.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered on its own task, so a stalled /stall does not hold up
                // the others.
                Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/stall")
                {
                    // The header promises 1,000,000 bytes but only 4096 go out; Flush pushes them
                    // so the client sees progress above zero.
                    context.Response.ContentLength64 = 1000000;
                    context.Response.OutputStream.Write(new byte[4096], 0, 4096);
                    context.Response.OutputStream.Flush();
                    // Waits until Dispose is called or 20 s pass, whichever comes first.
                    stop.Wait(20000);
                    // Abort drops the connection with the body unfinished.
                    context.Response.Abort();
                    return;
                }
                byte[] body;
                if (!Files.TryGetValue(path, out body))
                {
                    // An unknown path gives 404.
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }
    }
}
