/*
 * Checks that a TextLogger with a 100-byte cap keeps adding to its file under the cap and starts
 * the file over once a message would pass it, without reporting a failure.
 */
using System;
using System.IO;
using RALMEDEX.Utilities.Logging;
using Xunit;

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void HeartbeatLogStartsOverAtItsSizeCap()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "logs");
            string path = Path.Combine(folder, "host.log");
            Exception failure = null;
            var logger = new TextLogger(path, ex => failure = ex, 100);

            logger.LogMessage(new string('a', 60));
            logger.LogMessage(new string('b', 30));
            // Sixty and thirty characters make 90 bytes, which is still under the cap of 100.
            Assert.Equal(90, new FileInfo(path).Length);

            // Adding thirty more would reach 120, so the file is started over and holds only these
            // characters.
            logger.LogMessage(new string('c', 30));
            Assert.Equal(new string('c', 30), File.ReadAllText(path));
            Assert.Null(failure);
        }
    }
}
