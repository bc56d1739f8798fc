/*
 * Checks three keyword/value argument pairs, fills a GeneralParameters object from them and, if
 * every check passes, hands it to AnaLibrarySearch. Main sets the data folder and culture, creates
 * the ConsoleLogger, then calls ParseArguments to store the raw -spec, -lib and -para values in
 * static fields. The checks run as a chain, each only if the previous one returned true: spectrum
 * input, output path, library input, settings file. The static Parameters object and the help flag
 * are the state these methods share. A help request stops both parsing and the search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MSAna.CommandLine
{
    public class CommandLine
    {
        /// <summary>
        /// Shared settings object that the checks below fill in step by step (input lists, output
        /// file, settings path, data folder) and that is passed whole to the search.
        /// </summary>
        private static readonly GeneralParameters Parameters = new GeneralParameters();

        /// <summary>
        /// Version numbers shown in the start message and in the help text.
        /// </summary>
        private static int _majorVersion = 1;
        private static int _minorVersion = 3;

        /// <summary>
        /// Directory of the running executable; the data folder, and with it the log folder, is
        /// placed beneath it.
        /// </summary>
        private static string _mainDir = Path.GetDirectoryName(Environment.ProcessPath);

        /// <summary>
        /// Set by ShowHelpOptions; once true, ParseArguments stops reading and Main skips the
        /// checks and the search.
        /// </summary>
        private static bool _isHelpOption = false;

        /// <summary>
        /// Raw values that follow -spec, -lib and -para; each stays null if its keyword is absent
        /// or its value is missing, which the parse and check methods then report.
        /// </summary>
        private static string? _spectrumArgument;
        private static string? _libraryArgument;
        private static string? _settingsArgument;

        /// <summary>
        /// Created in Main before ParseArguments runs, and every method that logs depends on that
        /// order; ShowHelpOptions writes only to the console, so it can run before the logger
        /// exists.
        /// </summary>
        private static ConsoleLogger? log;

        public static void Main(string[] args)
        {
            // With no arguments the run uses a spectra folder, a library folder and settings.xml
            // relative to the current working directory.
            if (args.Length == 0)
            {
                Console.WriteLine("No arguments given. Default parameters will be used  ...");
                args = new[]
                {"-spec","./spectra/" ,
                 "-lib","./library/" ,
                 "-para","settings.xml" };
            }
            // Exactly six entries (three keyword/value pairs) are accepted; any other count prints
            // help and returns before the logger exists, so nothing is logged and no key press is
            // awaited.
            if (args.Length < 6 || args.Length > 6)
            {
                ShowHelpOptions();
                return;
            }
            // WinSystem is cleared on Linux and macOS; on other platforms it keeps its existing
            // value.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Parameters.AnaDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".MSAna");
                Parameters.WinSystem = false;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Parameters.AnaDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".MSAna");
                Parameters.WinSystem = false;
            }
            else
            {
                Parameters.AnaDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MSAna");
            }

            // The data folder used for logging and passed to the search is the MSAna subfolder of
            // the executable's directory.
            Parameters.AnaDirectory = Path.Combine(_mainDir, "MSAna");
            // en-GB becomes the default culture for threads that set none of their own, so numbers
            // and log timestamps follow its conventions, such as a dot as the decimal separator.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");

            // Creating the logger makes <data folder>/Log if needed and appends to the current
            // month's log file.
            log = new ConsoleLogger(Parameters.AnaDirectory);

            // The logger is handed to the shared Logger only if none is registered yet.
            if (!MSAna.Utils.Logger.IsInitialized())
            {
                MSAna.Utils.Logger.InitializeLogger(log);
            }

            log.WriteEmptyLine();
            log.WriteMessage("Starting MS Ana Search V" + _majorVersion + "." + _minorVersion, true);
            try
            {
                // Arguments are parsed only if at least one entry equals a keyword from
                // Constants.ParamList; otherwise the argument fields stay null and
                // ParseSpectrumArgument reports the missing spectrum input.
                if (Constants.ParamList.Any(x => args.Any(y => y == x)))
                {
                    ParseArguments(args);
                }
                if (!_isHelpOption)
                {
                    // SetOutputPath must follow ParseSpectrumArgument because the output folder is
                    // taken from the first spectrum file.
                    var isSuccess = ParseSpectrumArgument();
                    if (isSuccess)
                    {
                        isSuccess = SetOutputPath();
                    }
                    if (isSuccess)
                    {
                        isSuccess = ParseLibraryArgument();
                    }
                    if (isSuccess)
                    {
                        isSuccess = CheckAndSetSettingsFile();
                    }
                    if (isSuccess)
                    {
                        // The search steps run in this order on the filled Parameters object.
                        AnaLibrarySearch search = new AnaLibrarySearch(Parameters);
                        search.Initialize();
                        search.StartNode();
                        search.PerformSearch();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from parsing, the checks or the search ends the run; the console
                // gets a short notice and the full exception text goes only to the log file.
                log.WriteMessage("MS Ana did not start successfully. Please see warnings above or consult the log file.", true);
                log.WriteMessage(e.ToString(), false);
            }
            finally
            {
                // Runs on success and failure alike; closing the writer pushes buffered lines to
                // the file before the process waits for a key.
                log.WriteEmptyLine();
                log.CloseLogWriter();
                Console.WriteLine("\n Press any key to exit the process ...");
                Console.ReadKey();
            }
        }

        private static void ShowHelpOptions()
        {
            _isHelpOption = true;

            Console.WriteLine("MS Ana Search V" + _majorVersion + "." + _minorVersion);
            Console.WriteLine("Usage: MSAna.exe -spec spectrumFile -lib spectrumLibrary -para settings.xml");
            Console.WriteLine("Required: -spec spectrumFile ... single .mgf spectrum file or folder with multiple files");
            Console.WriteLine("Required: -lib spectrumLibrary ... single .mgf library file or folder with multiple files");
            Console.WriteLine("Required: -para settings.xml ... single .xml file with parameter settings");
        }

        /// <summary>
        /// Walks the arguments left to right; a keyword with a valid value stores it and skips past
        /// the value with i++, so values are not read as keywords, and a repeated keyword
        /// overwrites the earlier value.
        /// </summary>
        private static void ParseArguments(string[] args)
        {
            // Parsing for valid arguments. Warning for no or invalid argument combinations provided.
            for (int i = 0; i < args.Length && !_isHelpOption; i++)
            {
                // Keywords are compared case-sensitively, so "-SPEC" falls to the default branch
                // and stops parsing with the help text.
                switch (args[i])
                {
                    case "-h":
                        ShowHelpOptions();
                        break;
                    case "-help":
                        ShowHelpOptions();
                        break;
                    case "-spec":
                        // If CheckValue fails, i is not advanced, so a following keyword is parsed
                        // normally on the next pass and this keyword's field stays null.
                        if (CheckValue(args, i + 1, args[i]))
                        {
                            _spectrumArgument = args[i + 1];
                            // Trailing '/' characters are removed so "spectra/" and "spectra" name
                            // the same folder; backslashes are left in place.
                            _spectrumArgument = _spectrumArgument.TrimEnd(Constants.LinuxSeparator);

                            log.WriteMessage("Spectrum Files: " + _spectrumArgument, true);
                            i++;
                        }
                        break;
                    case "-lib":
                        if (CheckValue(args, i + 1, args[i]))
                        {
                            _libraryArgument = args[i + 1];
                            _libraryArgument = _libraryArgument.TrimEnd(Constants.LinuxSeparator);
                            log.WriteMessage("Library Files: " + _libraryArgument, true);
                            i++;
                        }
                        break;
                    case "-para":
                        if (CheckValue(args, i + 1, args[i]))
                        {
                            // The settings path is kept exactly as given, without trimming.
                            _settingsArgument = args[i + 1];
                            log.WriteMessage("Settings File: " + _settingsArgument, true);
                            i++;
                        }
                        break;
                    default:
                        log.WriteMessage("invalid parameter " + args[i] + " found", true);
                        ShowHelpOptions();
                        break;
                }
            }
        }

        /// <summary>
        /// A value counts as missing when the keyword is the last argument or the next entry is
        /// itself a ParamList keyword; for example "-spec -lib x" logs a missing value for -spec.
        /// </summary>
        private static bool CheckValue(string[] args, int index, string keyWord)
        {
            if ((args.Length <= index) || (Constants.ParamList.Contains(args[index])))
            {
                log.WriteMessage("missing value for parameter " + keyWord, true);
                return false;
            }
            return true;
        }

        // Reads spectrum input argument, if folder provided then provides corresponding (*.mgf) files for processing
        private static bool ParseSpectrumArgument()
        {
            if (String.IsNullOrWhiteSpace(_spectrumArgument))
            {
                log.WriteMessage("No spectrum file or folder provided!", true);
                return false;
            }

            if (!File.Exists(_spectrumArgument) && !Directory.Exists(_spectrumArgument))
            {
                // Neither a directory nor a file with the given name was found
                log.WriteMessage("Cannot find spectrum file or folder '" + _spectrumArgument + "'", true);
                return false;
            }

            // Check if searchable .mgf files are given as input
            if (Directory.Exists(_spectrumArgument))
            {
                // Only files directly inside the folder are taken, not those in subfolders; the
                // suffix match ignores case, so "a.MGF" is included, and entries keep enumeration
                // order, unsorted.
                Parameters.SpectrumFileList.AddRange(Directory.EnumerateFiles(_spectrumArgument).Where(t => t.EndsWith(Constants.ExtensionMGF, true, CultureInfo.InvariantCulture)));
                if (Parameters.SpectrumFileList.Count == 0)
                {
                    log.WriteMessage("No supported spectrum files found in folder '" + _spectrumArgument + "'", true);
                    return false;
                }
                return true;
            }

            if (File.Exists(_spectrumArgument))
            {
                var ext = Path.GetExtension(_spectrumArgument).ToLower();
                // The extension comparison ignores case, so both "run.mgf" and "run.MGF" are
                // accepted.
                if (ext.EndsWith(Constants.ExtensionMGF, true, CultureInfo.InvariantCulture))
                {
                    Parameters.SpectrumFileList.Add(_spectrumArgument);
                    return true;
                }
                // If spectrum file is no .mgf file then return warning
                log.WriteMessage("Cannot parse spectrum file: '" + _spectrumArgument + "'. Only .mgf files are supported!", true);
                return false;
            }
            // Reached only if the path disappeared between the existence checks above.
            return false;
        }

        /// <summary>
        /// Handles the -lib value the same way ParseSpectrumArgument handles -spec, filling
        /// LibraryFileList; the one difference is that folder contents are sorted.
        /// </summary>
        private static bool ParseLibraryArgument()
        {
            if (String.IsNullOrWhiteSpace(_libraryArgument))
            {
                log.WriteMessage("No library file or folder provided!", true);
                return false;
            }

            if (!File.Exists(_libraryArgument) && !Directory.Exists(_libraryArgument))
            {
                // Neither a directory nor a file with the given name was found
                log.WriteMessage("Cannot find library file or folder '" + _libraryArgument + "'", true);
                return false;
            }

            // Check if searchable .mgf files are given as input
            if (Directory.Exists(_libraryArgument))
            {
                Parameters.LibraryFileList.AddRange(Directory.EnumerateFiles(_libraryArgument).Where(t => t.EndsWith(Constants.ExtensionMGF, true, CultureInfo.InvariantCulture)));
                if (Parameters.LibraryFileList.Count == 0)
                {
                    log.WriteMessage("No supported library files found in folder '" + _libraryArgument + "'", true);
                    return false;
                }
                // Sorting by full path gives LibraryFileList a fixed order whatever order the file
                // system enumerates in; a single file needs no sort.
                Parameters.LibraryFileList = Parameters.LibraryFileList.OrderBy(q => q).ToList();
                return true;
            }

            if (File.Exists(_libraryArgument))
            {
                var ext = Path.GetExtension(_libraryArgument).ToLower();
                if (ext.EndsWith(Constants.ExtensionMGF, true, CultureInfo.InvariantCulture))
                {
                    Parameters.LibraryFileList.Add(_libraryArgument);
                    return true;
                }
                // If library file is no .mgf file then return warning
                log.WriteMessage("Cannot parse library file: '" + _libraryArgument + "'. Only .mgf files are supported!", true);
                return false;
            }
            return false;
        }

        // Checks if the intended output file is accessible, and sets the output file path.
        private static bool SetOutputPath()
        {
            // Guard for an empty spectrum list; with Main's call order the list is filled before
            // this runs.
            if (Parameters.SpectrumFileList.Count < 1)
            {
                log.WriteMessage("Cannot set output files for missing input files.", true);
                return false;
            }

            // Putting search results in current spectrum file folder
            var outputFolder = Path.GetDirectoryName(Parameters.SpectrumFileList.First());
            // Year-month-day-hour-minute on the 24-hour clock, so 14:05 gives a name ending
            // "-14-05.csv"; a bare spectrum file name has an empty folder, which puts the result
            // in the current directory.
            var now = DateTime.Now.ToString("_yyyy-MM-dd-HH-mm");
            var fileName = "MSAnaSearch" + now + Constants.ExtensionCSV;

            // Check for writing access to output folder
            Parameters.OutputFile = Path.Combine(outputFolder, fileName);
            // Only the folder is tested here; the result file itself is not created.
            if (!CheckWritingAccess(Parameters.OutputFile))
            {
                log.WriteMessage("Unable to write result file. Check access permissions.", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests the folder of path by creating a randomly named file with a one-byte buffer that
        /// is deleted on close; any exception, such as a missing folder or denied access, counts as
        /// not writable.
        /// </summary>
        private static bool CheckWritingAccess(string path)
        {
            try
            {
                using (File.Create(Path.Combine(Path.GetDirectoryName(path),
                                                Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts the path only if the file exists and its extension ends with .xml, ignoring
        /// case; File.Exists returns false for null, so a missing -para yields the message without
        /// a name.
        /// </summary>
        private static bool CheckAndSetSettingsFile()
        {
            if (!File.Exists(_settingsArgument))
            {
                var warning = new StringBuilder("Cannot find settings file");
                if (!String.IsNullOrWhiteSpace(_settingsArgument))
                {
                    warning.Append(": ");
                    warning.Append(_settingsArgument);
                }
                log.WriteMessage(warning.ToString(), true);
                return false;
            }
            if (!Path.GetExtension(_settingsArgument).EndsWith(Constants.ExtensionXML, true, CultureInfo.InvariantCulture))
            {
                log.WriteMessage("Cannot parse settings file: " + _settingsArgument + ". Only .xml files are supported!", true);
                return false;
            }

            Parameters.SettingsFile = _settingsArgument;
            return true;
        }
    }
}
