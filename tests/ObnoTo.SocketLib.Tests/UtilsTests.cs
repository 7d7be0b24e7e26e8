/*
 * Tests ConfigUtil reading appSettings with typed defaults and writing values back to the entry
 * program's config file; StringUtil text and byte matching and its zero-terminated string cut; and
 * whether the library's log lines reach log4net. The read assertions rely on the test program's
 * own config holding Text, Int and Float, with Bad unparseable and Missing absent.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using ObnoTo.SocketLib.Utils;
using Xunit;

namespace ObnoTo.SocketLib.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ConfigUtilReadsAppSettingsAndWritesTheProgramsConfigFile()
        {
            Assert.Equal("hello", ConfigUtil.ReadConfig("Text"));
            Assert.Equal(42, ConfigUtil.ReadConfig("Int", 7));
            Assert.Equal(1.5f, ConfigUtil.ReadConfig("Float", 7f));
            // A value that does not parse as the default's type returns the default, as does a
            // missing key.
            Assert.Equal(7, ConfigUtil.ReadConfig("Bad", 7));
            Assert.Equal(7f, ConfigUtil.ReadConfig("Missing", 7f));

            // An empty key is refused with false.
            Assert.False(ConfigUtil.WriteConfig("", "a"));
            Assert.True(ConfigUtil.WriteConfig("Written", "a"));
            Assert.True(ConfigUtil.WriteConfig("Written", "b"));
            // The file is reopened from disk, so the assertion sees what was saved, not what is
            // cached, and two writes leave only the last value.
            Configuration file = ConfigurationManager.OpenExeConfiguration(Assembly.GetEntryAssembly().Location);
            Assert.Equal("b", file.AppSettings.Settings["Written"].Value);
        }

        [Fact]
        public void StringUtilMatchesTextFindsMarkersAndCutsAtZero()
        {
            byte[] data = Encoding.ASCII.GetBytes("xxHELLO\u0003");

            // String matching holds only when the text starts exactly at the offset.
            Assert.True(StringUtil.Comparer(data, 2, "HELLO"));
            Assert.False(StringUtil.Comparer(data, 1, "HELLO"));
            Assert.False(StringUtil.Comparer(data, 4, "HELLO"));
            Assert.Equal(7, StringUtil.Comparer(data, 3, new byte[] { 3 }, 0, 1, true));
            Assert.Equal(-1, StringUtil.Comparer(data, 3, new byte[] { 4 }, 0, 1, true));
            // Bytes match as a whole sequence, and only at the offset.
            Assert.True(StringUtil.Comparer(data, 2, Encoding.ASCII.GetBytes("HE")));
            Assert.False(StringUtil.Comparer(data, 0, Encoding.ASCII.GetBytes("HE")));
            // LO is found at index 5 when searching from 0.
            Assert.Equal(5, StringUtil.Comparer(data, 0, Encoding.ASCII.GetBytes("LO"), 0, 2, true));
            // Conversion stops at the first zero byte, so 0x43 is dropped.
            Assert.Equal("AB", StringUtil.CByte2String(new byte[] { 0x41, 0x42, 0, 0x43 }));
        }

        [Fact]
        public void LibraryLogLinesReachLog4net()
        {
            MemoryAppender appender = new MemoryAppender();
            // Sends the entry assembly's log4net repository to an in-memory appender so that the
            // test can inspect the library's log events.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), appender);

            using (ServerHost host = new ServerHost(10))
            {
                host.Server.ServerSessionConnect += (s, e) => { throw new InvalidOperationException("handler failed"); };
                host.Start();
                using (host.Connect())
                {
                    SpinWaitFor(appender, Level.Error, "SocketAccepted处理遇到异常：(handler failed)。");
                }
            }
            // The info line was logged at Start; the appender keeps it after the host is disposed.
            SpinWaitFor(appender, Level.Info, "服务器监听已经开始。");
        }

        /// <summary>
        /// Log lines are written by server threads, so the check polls for up to five seconds
        /// instead of asserting at once.
        /// </summary>
        private static void SpinWaitFor(MemoryAppender appender, Level level, string message)
        {
            Assert.True(System.Threading.SpinWait.SpinUntil(
                () => Array.Exists(appender.GetEvents(), e => e.Level == level && e.RenderedMessage == message), 5000));
        }
    }
}
