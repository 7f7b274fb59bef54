/*
 * Checks the exit codes of the printer install tool's Main. Repair and remove return -1 and create
 * no error log, and a call with no command returns 1.
 */
using System.IO;
using Xunit;

namespace FiscalPrinter.Tests
{
    public class PrinterInstallUtilTests
    {
        [Theory]
        [InlineData("--repair=Fiscal Printer=/tmp/FiscalPrinter.exe")]
        [InlineData("--remove=Fiscal Printer=/tmp/FiscalPrinter.exe")]
        public void CommandOffWindowsReturnsUnsupportedWithoutErrorLog(string command)
        {
            using (var folder = new TestFolder())
            {
                var errorLog = folder.File("install.errorlog");

                // The test expects -1 unconditionally, so it holds only where these commands are
                // reported as unsupported.
                var code = TORBEVIA.Printer.Program.Main(new[] { command, "--errorlog=" + errorLog });

                Assert.Equal(-1, code);
                Assert.False(File.Exists(errorLog));
            }
        }

        [Fact]
        public void WithoutCommandUsageIsReturned()
        {
            Assert.Equal(1, TORBEVIA.Printer.Program.Main(new[] { "--errorlog=x" }));
        }
    }
}
