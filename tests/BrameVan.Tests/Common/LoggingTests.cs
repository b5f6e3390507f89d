/*
 * Checks that the Serilog setup writes log files into a given directory, honours the minimum level
 * and puts the module tag after the level. Each test calls SerilogInitializer.Initialize with its
 * own temp directory, writes events through the static Log or a module logger, then reads every
 * file back through ReadLogs. The "Serilog" collection makes xUnit run these tests one after
 * another, because they all replace the one static global logger.
 */
using BrameVan.Common.Configs;
using BrameVan.Common.Logging;
using BrameVan.Common.Logging.Interfaces;
using Serilog;
using Xunit;

namespace BrameVan.Tests.Common
{
    [Collection("Serilog")]
    public class LoggingTests
    {
        private static string[] ReadLogs(string dir)
        {
            // Closing the global logger pushes buffered events to disk before the files are read.
            // Later Log calls go nowhere until the next Initialize.
            Log.CloseAndFlush();
            // Lines from every file in the directory are joined in file-name order, so events that
            // rolled into a second file are read as well.
            return Directory.GetFiles(dir).OrderBy(f => f).SelectMany(File.ReadAllLines).ToArray();
        }

        [Fact]
        public void Logger_WritesFileWithLevelAndModuleTag_AndWarnLevelFiltersInfo()
        {
            var dir = TestSupport.TempDir();
            SerilogInitializer.Initialize(new SerilogConfig { LogPath = dir, MinimumLevel = "Warn", EnableConsole = false });
            var logger = TestSupport.CommonContainer(out _).Resolve<ILoggerService>().ForModule("Plc.Test");

            // Info is below the configured "Warn" level, so this line must be absent from the
            // files.
            logger.Info("hidden {N}", 1);
            logger.Warn("shown {N}", 2);
            logger.Error(new InvalidOperationException("boom"), "failed {N}", 3);

            var lines = ReadLogs(dir);
            Assert.DoesNotContain(lines, l => l.Contains("hidden"));
            // The expected shape is "[level] [module] rendered message", with the property value
            // rendered inline.
            Assert.Contains(lines, l => l.Contains("[WRN] [Plc.Test] shown 2"));
            Assert.Contains(lines, l => l.Contains("[ERR] [Plc.Test] failed 3"));
            // The exception's message must also be written, not only the message template.
            Assert.Contains(lines, l => l.Contains("boom"));
        }

        [Fact]
        public void InfoLevel_IsInformation_NotAFallback()
        {
            var dir = TestSupport.TempDir();
            SerilogInitializer.Initialize(new SerilogConfig { LogPath = dir, MinimumLevel = "Info", EnableConsole = false });
            // At "Info" the Debug event must be dropped and the Information event kept.
            Log.Debug("debug line");
            Log.Information("info line");
            var lines = ReadLogs(dir);
            Assert.DoesNotContain(lines, l => l.Contains("debug line"));
            Assert.Contains(lines, l => l.Contains("info line"));
        }

        [Fact]
        public void SizeLimitedFile_RollsOverInsteadOfDroppingEvents()
        {
            var dir = TestSupport.TempDir();
            SerilogInitializer.Initialize(new SerilogConfig { LogPath = dir, FileSizeLimitMB = 1, EnableConsole = false });
            var padding = new string('x', 200);
            // 8000 events of more than 200 characters each come to well over 1.6 MB, which is past
            // the 1 MB limit. The log must therefore roll at least once, and the last event, index
            // 7999, must still be present.
            for (int i = 0; i < 8000; i++) Log.Information("line {Index} {Padding}", i, padding);

            var lines = ReadLogs(dir);
            Assert.True(Directory.GetFiles(dir).Length > 1);
            Assert.Contains(lines, l => l.Contains("line 7999 "));
        }
    }
}
