/*
 * Checks that Log cuts an oversized log file down to its last ten mebibytes when it is opened,
 * then writes a start banner. It also checks that each entry is appended on its own CRLF-ended
 * line with a level tag in brackets.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FiscalPrinter.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogOfFifteenMegabytesIsCutToItsLastTen()
        {
            using (var folder = new TestFolder())
            {
                var fileName = folder.File("log.txt");
                // The bytes cycle from a to z, so a cut at a wrong offset shows up as a shifted
                // pattern unless it is off by a multiple of 26. Going from 15 MiB to 10 MiB drops
                // 5242880 bytes, and 5242880 mod 26 is 6, so the kept part starts with g.
                var content = Enumerable.Range(0, 15 * 1024 * 1024).Select(i => (byte)('a' + i % 26)).ToArray();
                File.WriteAllBytes(fileName, content);

                var log = new Log(fileName);
                // The message is a format string: "after {0}" with 1 is written as "after 1".
                log.LogMessage("after {0}", 1);

                var kept = File.ReadAllBytes(fileName);
                // 10485760 is 10 × 1024 × 1024. The banner and the new entry come after the kept
                // tail.
                Assert.Equal(content.Skip(content.Length - 10485760), kept.Take(10485760));
                var lines = System.Text.Encoding.UTF8.GetString(kept, 10485760, kept.Length - 10485760);
                Assert.Contains("[MESSAGE] ###### Program started. ######", lines);
                Assert.EndsWith("[MESSAGE] after 1\r\n", lines);
            }
        }

        [Fact]
        public void SmallerLogIsKept()
        {
            using (var folder = new TestFolder())
            {
                var fileName = folder.File("log.txt");
                File.WriteAllText(fileName, "old line\r\n");

                var log = new Log(fileName);
                // A null first argument is logged as [unknown].
                log.LogCall(null, "Auth.IdentifyUsername {}");
                // The message contains braces, and the assertion below shows it is written as
                // plain text, not used as a format string.
                log.LogError(new System.Exception("Unexpected character '{' in {\"id\": 1"));

                // Index 1 holds the start banner written when the log was opened, so the two new
                // entries are at indexes 2 and 3.
                var lines = File.ReadAllLines(fileName);
                Assert.Equal("old line", lines[0]);
                Assert.EndsWith("[CALL] [unknown] Auth.IdentifyUsername {}", lines[2]);
                Assert.EndsWith("[ERROR] Unexpected character '{' in {\"id\": 1", lines[3]);
            }
        }
    }
}
