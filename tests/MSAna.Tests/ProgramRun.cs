/*
 * Runs the built program as a user does: its apphost, started in a fresh copy of example/ under
 * `script`, so that Console.ReadKey at the end has a terminal (whose input ends at once).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MSAna.Tests
{
    public class ProgramRun
    {
        public static readonly string ProgramDirectory = AppContext.BaseDirectory;
        public static readonly string LogFile = Path.Combine(ProgramDirectory, "MSAna", "Log", "MSAnaLog" + DateTime.Today.ToString("_yyyy-MM") + ".log");
        public static readonly string LibraryCache = Path.Combine(ProgramDirectory, "MSAna", "Library");

        public string WorkDir { get; } = Directory.CreateTempSubdirectory("msana").FullName;

        public ProgramRun()
        {
            var example = ExampleDirectory(ProgramDirectory);
            foreach (var file in Directory.EnumerateFiles(example, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".csv")))
            {
                var target = Path.Combine(WorkDir, Path.GetRelativePath(example, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public static void ClearLibraryCache()
        {
            if (Directory.Exists(LibraryCache))
            {
                Directory.Delete(LibraryCache, true);
            }
        }

        public static string ExampleDirectory(string from)
        {
            var example = Path.Combine(from, "example");
            return Directory.Exists(example) ? example : ExampleDirectory(Path.GetDirectoryName(from));
        }

        /// <summary>
        /// Sets the text (and unit attribute) of one element of the copied settings.xml.
        /// </summary>
        public void Set(string element, string value, string unit = null)
        {
            var file = Path.Combine(WorkDir, "settings.xml");
            var attribute = unit == null ? "" : " unit=\"" + unit + "\"";
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "<" + element + "[^>]*>[^<]*</" + element + ">",
                "<" + element + attribute + ">" + value + "</" + element + ">"));
        }

        /// <summary>
        /// Runs the program with the arguments in the working copy and returns what it printed.
        /// </summary>
        public string Run(string arguments = "")
        {
            var start = new ProcessStartInfo("script", new[] { "-qec", Path.Combine(ProgramDirectory, "MSAna.CommandLine") + " " + arguments, "/dev/null" })
            {
                WorkingDirectory = WorkDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(start);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// The rows of the result file in the query folder, each a map from column name to value.
        /// </summary>
        public List<Dictionary<string, string>> Rows(string folder = "spectra")
        {
            var lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(WorkDir, folder), "MSAnaSearch_*.csv").Single());
            var header = lines[0].Split(';');
            return lines.Skip(1).Select(line => line.Split(';').Select((value, i) => (header[i], value))
                .ToDictionary(cell => cell.Item1, cell => cell.value)).ToList();
        }

        /// <summary>
        /// A log file (the program's by default) read while its writer may still hold it open.
        /// </summary>
        public static string ReadLog(string file = null)
        {
            using var stream = new FileStream(file ?? LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
