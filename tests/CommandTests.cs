/*
 * Checks how Tool.Run dispatches verbs by exit code and printed text. Help or an unrecognised verb
 * prints all four usage texts and returns 0. A known verb given too few arguments prints only its
 * own usage and returns 1. An archive that does not exist returns 2 with the NoFile message.
 */
using Xunit;

namespace IJMigrationTool.Tests
{
    public class CommandTests
    {
        [Theory]
        [InlineData("Help")]
        [InlineData("Frobnicate")]
        public void HelpAndUnknownVerbsPrintEveryUsage(string verb)
        {
            Assert.Equal(0, Tool.Run(out string output, verb));
            foreach (string usage in new[] { "ExportUsage", "ImportUsage", "BackupUsage", "RestoreUsage" })
            {
                Assert.Contains(Tool.Text(usage), output);
            }
        }

        /// <summary>
        /// The lower-case "import" row only gets ImportUsage and 1, rather than every usage and 0,
        /// if verbs are matched without regard to case.
        /// </summary>
        [Theory]
        [InlineData("ExportUsage", "Export", "IJCAD 2019 PRO JPN (64bit)")]
        [InlineData("ImportUsage", "import", "IJCAD 2019 PRO JPN (64bit)", "a.zip", "p")]
        [InlineData("BackupUsage", "Backup")]
        [InlineData("RestoreUsage", "Restore")]
        public void TooFewArgumentsPrintTheVerbsUsage(string usage, params string[] args)
        {
            Assert.Equal(1, Tool.Run(out string output, args));
            Assert.Equal(Tool.Text(usage), output.Trim());
        }

        [Theory]
        [InlineData("Import", "IJCAD 2019 PRO JPN (64bit)", "missing.zip", "a", "b")]
        [InlineData("Restore", "missing.zip")]
        public void MissingArchiveIsReported(params string[] args)
        {
            Assert.Equal(2, Tool.Run(out string output, args));
            Assert.Equal(Tool.Text("NoFile", "missing.zip"), output.Trim());
        }
    }
}
