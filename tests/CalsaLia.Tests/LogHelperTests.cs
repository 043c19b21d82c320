/*
 * Writes two Info lines through LogHelper and reads them back from the NLog file under the local
 * application data folder.
 */
using System;
using System.IO;
using CalsaLia.LogTool;
using Xunit;

namespace CalsaLia.Tests
{
    public class LogHelperTests
    {
        [Fact]
        public void InfoWritesALineIntoTheCompanionLogFolder()
        {
            string marker = Guid.NewGuid().ToString("N");
            LogHelper.Info("marker {0}", marker);
            // With no arguments, the message is logged as written, braces included.
            LogHelper.Info("[{0}] is not formatted without arguments " + marker);
            // Flush pushes buffered log output to the file before it is read.
            NLog.LogManager.Flush();

            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dratavia", "Companion", "Companion.log");
            string text;
            // FileShare.ReadWrite lets this read succeed while the logger still holds the file
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                text = reader.ReadToEnd();
            }
            Assert.Contains("marker " + marker, text);
            Assert.Contains("[{0}] is not formatted without arguments " + marker, text);
        }
    }
}
