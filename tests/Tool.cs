/*
 * Starts a program under mono from the build folder of the migrationImp assembly, returning its
 * exit code and captured standard output. Run fixes the program to IJMigrationTool.exe, and Text
 * formats a named string from that assembly's resources so tests can compare messages.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using IJMigrationTool;

namespace IJMigrationTool.Tests
{
    /// <summary>
    /// Runs the program as a user runs it, mono IJMigrationTool.exe VERB ..., from the build folder.
    /// </summary>
    static class Tool
    {
        public static readonly string Dir = Path.GetDirectoryName(typeof(migrationImp).Assembly.Location);

        static readonly ResourceManager resources = new ResourceManager("Properties.Resources", typeof(migrationImp).Assembly);

        public static string Text(string name, params object[] args)
        {
            // GetString gives null for an unknown name, and string.Format then throws.
            return string.Format(resources.GetString(name), args);
        }

        public static int Run(out string output, params string[] args)
        {
            return Exec("IJMigrationTool.exe", out output, args);
        }

        public static int Exec(string exe, out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes, so names with spaces such as "ijcad 2019
            // pro jpn (64bit)" arrive as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Dir, exe) }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir,
            };
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child while the test waits.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
