// Stand-in for Windows Installer (Microsoft.Deployment.WindowsInstaller): reads the MSI for real
// by handing on to Debian's msitools (msiinfo tables, msiinfo suminfo, msiinfo export).
// msiinfo suminfo exits 0 for any file, so only msiinfo tables tells an installer database apart.
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public static class Installer
    {
        /// <summary>True when the file is an installer database whose tables can be read.</summary>
        public static bool VerifyPackage(string packagePath) => MsiInfo.Run("tables", packagePath).ExitCode == 0;
    }

    public class SummaryInfo
    {
        private readonly Dictionary<string, string> fields = new(StringComparer.OrdinalIgnoreCase);

        internal SummaryInfo(string output)
        {
            foreach (var line in output.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
        }

        private string Field(string name) => fields.TryGetValue(name, out var value) ? value : "";

        public string Title => Field("Title");
        public string Subject => Field("Subject");
        public string Author => Field("Author");
        public string RevisionNumber => Field("Revision number (UUID)");
    }

    public class Database : IDisposable
    {
        private readonly string path;

        public Database(string filePath)
        {
            var result = MsiInfo.Run("tables", filePath);
            if (result.ExitCode == 0)
            {
                result = MsiInfo.Run("suminfo", filePath);
            }
            if (result.ExitCode != 0)
            {
                throw new InstallerException(result.Error);
            }
            path = filePath;
            SummaryInfo = new SummaryInfo(result.Output);
        }

        public SummaryInfo SummaryInfo { get; }

        /// <summary>
        /// Answers the one query form the program makes:
        /// SELECT `Column` FROM `Table` WHERE `KeyColumn` = 'value'; null when no row matches.
        /// </summary>
        public object? ExecuteScalar(string sql)
        {
            var query = Regex.Match(sql, @"^\s*SELECT\s+`?(\w+)`?\s+FROM\s+`?(\w+)`?\s+WHERE\s+`?(\w+)`?\s*=\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new InstallerException("Unsupported query: " + sql);
            }

            var result = MsiInfo.Run("export", path, query.Groups[2].Value);
            if (result.ExitCode != 0)
            {
                throw new InstallerException(result.Error);
            }

            // Export format: a line of column names, a line of column types, a line naming the
            // table and its keys, then one tab-separated line a row.
            var lines = result.Output.Replace("\r", "").Split('\n');
            var columns = lines[0].Split('\t');
            int select = Array.IndexOf(columns, query.Groups[1].Value), where = Array.IndexOf(columns, query.Groups[3].Value);
            if (select < 0 || where < 0)
            {
                throw new InstallerException("Unknown column in: " + sql);
            }
            return lines.Skip(3).Select(t => t.Split('\t')).FirstOrDefault(t => t.Length > Math.Max(select, where) && t[where] == query.Groups[4].Value)?[select];
        }

        public void Dispose() { }
    }

    public class InstallerException : Exception
    {
        public InstallerException(string message) : base(message) { }
    }

    internal static class MsiInfo
    {
        public static (int ExitCode, string Output, string Error) Run(params string[] arguments)
        {
            var start = new ProcessStartInfo("msiinfo", string.Join(" ", arguments.Select(t => "\"" + t.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }
}
