/*
 * Checks that Parameters.Load reads the print-directly switch and turns a relative input file name
 * into a full path against the current directory at load time. The path therefore still points to
 * the file after the directory changes.
 */
using System;
using System.IO;
using Xunit;

namespace FiscalPrinter.Tests
{
    public class ParametersTests
    {
        [Fact]
        public void RelativeInputFileIsKeptByItsFullPath()
        {
            var oldDir = Environment.CurrentDirectory;
            using (var folder = new TestFolder())
            {
                File.WriteAllText(folder.File("invoice.ps"), "%!PS");
                try
                {
                    // The current directory is shared by the whole process. SettingsTests turns
                    // off parallel test runs for the assembly, so no other test sees this change.
                    Environment.CurrentDirectory = folder.Path;
                    var parameters = Parameters.Load(new[] { Parameters.PrintDirectlySwitch, "invoice.ps" });
                    // Restoring the directory before the assertions lets File.Exists prove that
                    // the stored name is absolute. The finally block restores it again if Load
                    // throws.
                    Environment.CurrentDirectory = oldDir;

                    Assert.True(parameters.PrintDirectly);
                    Assert.Equal(Path.GetFullPath(folder.File("invoice.ps")), parameters.InputFileName);
                    Assert.True(File.Exists(parameters.InputFileName));
                }
                finally
                {
                    Environment.CurrentDirectory = oldDir;
                }
            }
        }
    }
}
