/*
 * Runs a spectral library search as a small pipeline of background tasks. Initialize reads the
 * settings XML and then the Unimod modification file. StartNode starts one task that streams query
 * spectra into a bounded shared queue and, shortly after, a second task that builds or reopens a
 * cached target and decoy library in a folder named from hashes of the library file names and the
 * search parameters. PerformSearch takes batches from the queue once the library is ready,
 * searches each batch against the target and then the decoy library, and hands the results to a
 * background task that writes the CSV. Failures go through AbortNode, which cancels the shared
 * token and releases the databases, so calls must come in the order Initialize, StartNode,
 * PerformSearch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

using MSAna.Core;
using MSAna.Utils;
using System.Threading;

namespace MSAna.CommandLine
{
    /// <summary>
    /// Holds the state shared by the query, library, search and commit tasks; the flags and
    /// accessors below are written on one task and read on another.
    /// </summary>
    public class AnaLibrarySearch
    {
        /// <summary>
        /// Built by ParseSettingsFromFile; its StringCombine output is hashed into the library
        /// folder name, so a change in that string leads to a different cache folder and a fresh
        /// library build.
        /// </summary>
        internal SearchParameters parameters;
        internal GeneralParameters generalParameters;
        
        /// <summary>
        /// Size of a full search batch; the input queue holds ten of these (100,000 entries) before
        /// adding to it blocks.
        /// </summary>
        private static readonly int maximumBatchSize = 10000;

        /// <summary>
        /// Passed unchanged as the core share argument to every target and decoy MSAna search.
        /// </summary>
        private static double usedPercentageCores = 1.0;
        private string unimodFile;
        /// <summary>
        /// Defaults to true; DECOY_SEARCH can switch it off, and then no decoy library is built or
        /// searched.
        /// </summary>
        private bool decoySearch = true;
        /// <summary>
        /// Incremented at the start of each TargetDecoySearch and used only as the batch number in
        /// the log line.
        /// </summary>
        private int numberOfBatch;

        /// <summary>
        /// Running total over all batches; TargetDecoySearch adds to it through this. because a
        /// local of the same name hides it.
        /// </summary>
        private int numberOfSearchedSpectra;
        /// <summary>
        /// Handed to the result writer's MaximumRank before the first write; SHOW_RANKS accepts 1
        /// to 50 and otherwise keeps 5.
        /// </summary>
        private int maxRank = 5;
        /// <summary>
        /// Per-batch results keyed by numeric query spectrum ID; filled by TargetDecoySearch and
        /// then read and cleared by CommitResults on the commit task, so a new batch may only
        /// replace them after the previous CommitTask has finished.
        /// </summary>
        private Dictionary<int, Result> resultTargetDictionary;
        private Dictionary<int, Result> resultDecoyDictionary;

        private ResultWriterCSV resultWriter;
        /// <summary>
        /// False until the first commit, so MaximumRank is set once, before any rows are written.
        /// </summary>
        private bool writingResults;
        private ILogger log;

        /// <summary>
        /// InputTask fills the queue, LibraryTask prepares the libraries and CommitTask writes the
        /// latest batch; PerformSearch waits on each one before it relies on that task's output.
        /// </summary>
        private Task InputTask;
        private Task LibraryTask;
        private Task CommitTask;
        
        /// <summary>
        /// One cancellation source for every task and search; AbortNode cancels it and CleanupNode
        /// disposes it.
        /// </summary>
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// Cache folder for the current configuration; CleanupNode deletes it when WritingLibraries
        /// is still set.
        /// </summary>
        private string FullPathToLibrary;
        private SQLiteSpectrumAccessor targetDatabaseAccessor;
        private SQLiteSpectrumAccessor decoyDatabaseAccessor;
        private SQLiteSpectrumAccessor inputAccessor;
        private SQLiteSpectrumAccessor queryDatabaseAccessor;
        /// <summary>
        /// True while a new library is being built; CleanupNode uses it to choose between
        /// terminating and only closing the library accessors, and to decide whether the folder is
        /// deleted.
        /// </summary>
        private bool WritingLibraries;
        /// <summary>
        /// Set by the query task only after CompleteAdding, so once PerformSearch sees it as true,
        /// no further spectra will arrive.
        /// </summary>
        private bool AllSpectraSent;
        /// <summary>
        /// Set by AbortNode so that later calls skip the cleanup that has already run.
        /// </summary>
        private bool NodeIsCompleted;

        /// <summary>
        /// Bounded hand-off from the reading task to the search loop; each item pairs a long key
        /// with a spectrum, and adding blocks once 100,000 entries wait, which keeps memory bounded
        /// while the search lags behind.
        /// </summary>
        BlockingCollection<Tuple<long, Spectrum>> inputSpectrumQueue = new BlockingCollection<Tuple<long, Spectrum>>(maximumBatchSize * 10);

        /// <summary>
        /// Only stores the general parameters and creates the cancellation source; the logger and
        /// the settings are set later by Initialize.
        /// </summary>
        internal AnaLibrarySearch(GeneralParameters parametersGeneral)
        {
            generalParameters = parametersGeneral;
            tokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// Must run before StartNode: it sets the logger that both parsers use, and it reads the
        /// settings first because the Unimod file path comes from them.
        /// </summary>
        public void Initialize()
        {
            log = Logger.GetLogger();

            ParseSettingsFromFile(generalParameters.SettingsFile);
            SetupModifications();
        }
        /// <summary>
        /// Walks the XML node by node and matches element names in upper case, so the tags are
        /// case-insensitive; unknown elements are ignored. Each value goes through a validator that
        /// logs a message and falls back to a default instead of failing. A reader error is logged,
        /// the reader is closed in finally, and the exception propagates to the caller.
        /// </summary>
        private void ParseSettingsFromFile(string settingsFile)
        {
            parameters = new SearchParameters();


            // With a null XmlResolver, the reader does not resolve external entities or DTD
            // references.
            XmlReader xmlFile = new XmlTextReader(settingsFile) { XmlResolver = null };
            try
            {
                while (xmlFile.Read())
                {
                    if(xmlFile.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlFile.Name.ToUpper(CultureInfo.InvariantCulture))
                        {
                            case "DECOY_SEARCH":
                                // Read moves from the element to its text child, whose Value holds
                                // the setting.
                                xmlFile.Read();
                                decoySearch = GetBoolValueForSetting("decoy_search", xmlFile.Value, true);
                                break;
                            case "DECOY_METHOD":
                                xmlFile.Read();
                                // A value that contains any of the four method names is accepted;
                                // anything else becomes "Random Sequence".
                                parameters.DecoyGeneration = GetStringFromList("decoy_method", xmlFile.Value,
                                    new string[] { "Random Sequence", "Reverse Sequence", "Shift Sequence", "Swap Precursor" },
                                        "Random Sequence");
                                break;
                            case "FRAGMENT_TYPE":
                                xmlFile.Read();
                                string fragmentType = GetStringFromList("fragment_method", xmlFile.Value,
                                    new string[] { "HCD", "CID" }, "HCD");
                                // Any accepted value other than exactly "HCD" maps to CID.
                                parameters.FragmentationType = (fragmentType.Equals("HCD") ? MStype.HCD : MStype.CID);
                                break;
                            case "PICKING_DEPTH":
                                xmlFile.Read();
                                // Must lie between 1 and 50; for example, "60" is logged and
                                // replaced by 15.
                                parameters.PeakPickingDepth = GetIntValueForSetting("picking_depth", xmlFile.Value, 1, 50, 15);
                                break;
                            case "MS1_TOLERANCE":
                                string unitMS1 = "";
                                // The unit is an attribute, so the attributes are read before Read
                                // moves on to the element's text.
                                while (xmlFile.MoveToNextAttribute())
                                {
                                    if (xmlFile.Name.ToUpper(CultureInfo.InvariantCulture) == "UNIT")
                                    {
                                        unitMS1 = xmlFile.Value;
                                    }
                                }
                                xmlFile.Read();
                                // The default is 10 PPM, and the value must lie between 0.001 and
                                // 1000 whatever the unit.
                                parameters.PrecursorMassTolerance = GetToleranceForSettings(
                                    "MS1_tolerance", unitMS1, xmlFile.Value, 0.001, 1000, new Tolerance(10, "PPM"));
                                break;
                            case "MS2_TOLERANCE":
                                string unitMS2 = "";
                                while (xmlFile.MoveToNextAttribute())
                                {
                                    if (xmlFile.Name.ToUpper(CultureInfo.InvariantCulture) == "UNIT")
                                    {
                                        unitMS2 = xmlFile.Value;
                                    }
                                }
                                xmlFile.Read();
                                // Same rules as MS1, with a default of 20 PPM.
                                parameters.FragmentMassTolerance = GetToleranceForSettings(
                                    "MS2_tolerance", unitMS2, xmlFile.Value, 0.001, 1000, new Tolerance(20, "PPM"));
                                break;
                            case "SCORING_IONS":
                                xmlFile.Read();
                                // Ion names are resolved with the fragmentation type parsed so
                                // far, so a FRAGMENT_TYPE element only affects them if it appears
                                // earlier in the file.
                                parameters.ScoringIons = GetIonsFromString(xmlFile.Value);
                                break;
                            case "SHOW_RANKS":
                                xmlFile.Read();
                                maxRank = GetIntValueForSetting("show_ranks", xmlFile.Value, 1, 50, 5);
                                break;
                            case "UNIMOD_FILE":
                                xmlFile.Read();
                                // Read later by SetupModifications; it stays null if the element
                                // is absent.
                                unimodFile = xmlFile.Value;
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("Cannot parse settings file \"" + settingsFile + " \"");
                log.Error(e.ToString());
                throw;
            }
            finally
            {
                xmlFile.Close();
            }
        }
        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case, with surrounding whitespace;
        /// anything else is logged and the default is returned.
        /// </summary>
        private bool GetBoolValueForSetting(string paraName, string value, bool defaultValue)
        {

            bool returnValue = false;

            if (!bool.TryParse(value, out returnValue))
            {
                log.Info("<" + paraName + "> \"" + value + "\" is not in the supported range (true, false)."
                    + "Parameter is set to default: (" + defaultValue.ToString() + ")");
                return defaultValue;
            }
            return returnValue;
        }
        /// <summary>
        /// Returns the parsed number only if it lies within min..max inclusive; for example,
        /// show_ranks "0" with range 1–50 is logged and gives 5.
        /// </summary>
        private int GetIntValueForSetting(string paraName, string value, int min, int max, int defaultValue)
        {
            int returnValue;

            if (!int.TryParse(value, out returnValue) || returnValue > max || returnValue < min)
            {

                log.Info("<" + paraName + "> \"" + value + "\" is not in the supported range (" + min.ToString() + " - "
                    + max.ToString() + "Parameter is set to default: (" + defaultValue.ToString() + ")");
                return defaultValue;
            }
            return returnValue;
        }
        /// <summary>
        /// Matches the unit case-insensitively against "DA" or "PPM"; any other unit leaves an
        /// empty unit string, which is still passed to Tolerance when the number is valid. The
        /// number is parsed with the current culture and must lie within min..max, otherwise the
        /// given default object is returned. Example: value "0.5" with unit "Da" gives
        /// Tolerance(0.5, "DA").
        /// </summary>
        private Tolerance GetToleranceForSettings(string paraName, string unit, string value, double min, double max, Tolerance defaultValue)
        {
            string massUnit = "";
            switch (unit.ToUpper())
            {
                case "DA":
                    massUnit = "DA";
                    break;
                case "PPM":
                    massUnit = "PPM";
                    break;
                default:
                    break;
            }
            double massTolerance;
            if (!Double.TryParse(value, out massTolerance) || massTolerance < min || massTolerance > max)
            {
                log.Info("<" + paraName + "> \"" + value + unit + "\" Combination of value and unit is not a valid tolerance."
                    + "Parameter is kept at default value" + "");
                return defaultValue;
            }

            return new Tolerance(massTolerance, massUnit);
        }
        /// <summary>
        /// Splits on commas and trims each part, so "b, y" becomes "b" and "y", and then lets
        /// IonMethods map these names for the current fragmentation type.
        /// </summary>
        private Ion[] GetIonsFromString(string ionstring)
        {
            List<string> ionstrings = new List<string>();
            foreach (string s in ionstring.Split(',')) ionstrings.Add(s.Trim());
            return IonMethods.GetIonsFromList(ionstrings, parameters.FragmentationType).ToArray();
        }
        /// <summary>
        /// Accepts the trimmed value when it contains any choice as a substring, and returns the
        /// trimmed input rather than the matched choice; for example, " CID " gives "CID", while
        /// "ETD" is logged and gives "HCD".
        /// </summary>
        private string GetStringFromList(string paraName, string value, string[] choices, string defaultValue)
        {
            if (choices.Any(value.Trim().Contains)) return value.Trim();
            else
            {
                log.Info("<" + paraName + "> \"" + value
                    + "\" is not in the supported range" + string.Join(", ", choices)
                    + ". Parameter is set to default: (" + defaultValue + ")");
                return defaultValue;
            }
        }
        /// <summary>
        /// Parses the Unimod file on every call, but installs the result into the static
        /// AvailableModifications registry only if that registry is not yet initialized, with an
        /// empty list of variable modifications; within one process, the first initialization stays
        /// in place.
        /// </summary>
        private void SetupModifications()
        {
            List<Modification> fixedModifications = ParseUnimodFile(unimodFile);

            // Initialises modification in teh static context of modification class
            if(!AvailableModifications.IsInitialized())
            {
                List<Modification> variableModifications = new List<Modification>();
                AvailableModifications.InitializeModifications(fixedModifications, variableModifications);
            }
        }

        /// <summary>
        /// Builds one Modification per position for each umod:mod record: the umod:mod attributes
        /// start a record, umod:specificity adds a site under its position, and umod:delta sets the
        /// mass. A record is only emitted when the next umod:mod begins, so the last one is emitted
        /// after the loop. On any error, the current record ID is logged and the exception is
        /// rethrown after the reader closes.
        /// </summary>
        private List<Modification> ParseUnimodFile(string unimodFile)
        {
            List<Modification> modifications = new List<Modification>();

            int recordID = 0;
            string title = "";
            double massShift = 0.0;
            // Groups the sites of the record being read by position; it is replaced at each new
            // umod:mod.
            Dictionary<Modification.ModPosition, HashSet<Modification.ModSite>> specificities =
                new Dictionary<Modification.ModPosition, HashSet<Modification.ModSite>>();

            XmlReader xmlFile = new XmlTextReader(unimodFile) { XmlResolver = null };
            try
            {
                while (xmlFile.Read())
                {
                    if (xmlFile.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlFile.Name)
                        {
                            case "umod:mod":
                                // A recordID of 0 means no record has been read yet, so the first
                                // umod:mod emits nothing.
                                if (recordID != 0)
                                {
                                    foreach (Modification.ModPosition modPosition in specificities.Keys)
                                    {
                                        modifications.Add(new Modification(recordID, title,
                                        massShift, modPosition, specificities[modPosition]));
                                    }
                                }
                                recordID = 0;
                                title = "";
                                massShift = 0.0;
                                specificities = new Dictionary<Modification.ModPosition, HashSet<Modification.ModSite>>();
                                // A missing title or record_id leaves "" or 0; int.Parse throws on
                                // a non-numeric record_id, which the catch reports.
                                while (xmlFile.MoveToNextAttribute())
                                {
                                    if (xmlFile.Name.ToUpper() == "TITLE")
                                    {
                                        title = xmlFile.Value;
                                    }
                                    else if (xmlFile.Name.ToUpper() == "RECORD_ID")
                                    {
                                        recordID = int.Parse(xmlFile.Value);
                                    }
                                }
                                break;
                            case "umod:specificity":
                                string site = "";
                                string position = "";

                                while (xmlFile.MoveToNextAttribute())
                                {
                                    if (xmlFile.Name.ToUpper() == "SITE")
                                    {
                                        site = xmlFile.Value.Trim().ToUpper();
                                    }
                                    else if (xmlFile.Name.ToUpper() == "POSITION")
                                    {
                                        position = xmlFile.Value;
                                    }
                                }
                                // Only these three position strings are recognized; any other
                                // position stays Invalid.
                                Modification.ModPosition parsedPosition = Modification.ModPosition.Invalid;
                                switch (position.ToUpper())
                                {
                                    case "ANYWHERE":
                                        parsedPosition = Modification.ModPosition.Anywhere;
                                        break;
                                    case "ANY C-TERM":
                                        parsedPosition = Modification.ModPosition.C_Terminal;
                                        break;
                                    case "ANY N-TERM":
                                        parsedPosition = Modification.ModPosition.N_Terminal;
                                        break;
                                }
                                // For example, site " s " with position "Anywhere" is trimmed and
                                // upper-cased to "S" and added under Anywhere; a repeated site
                                // collapses in the HashSet, and single-letter sites under an
                                // Invalid position are dropped.
                                if (site.Length == 1)
                                {
                                    if (parsedPosition != Modification.ModPosition.Invalid)
                                    {
                                        if (!specificities.TryGetValue(parsedPosition, out HashSet<Modification.ModSite> sites))
                                        {
                                            sites = new HashSet<Modification.ModSite>();
                                            specificities.Add(parsedPosition, sites);
                                        }
                                        sites.Add(Modification.SiteFromChar(site[0]));
                                    }
                                }
                                else
                                {
                                    // A site longer than one letter is stored as an Invalid site
                                    // under the parsed position, even an Invalid one; Add throws
                                    // if that position already has an entry in this record.
                                    specificities.Add(parsedPosition,
                                        new HashSet<Modification.ModSite>() { Modification.ModSite.Invalid });
                                }
                                break;
                            case "umod:delta":
                                while (xmlFile.MoveToNextAttribute())
                                {
                                    if (xmlFile.Name.ToUpper() == "MONO_MASS")
                                    {
                                        // Both '.' and ',' are replaced by the current culture's
                                        // decimal separator before double.Parse, so "15.9949"
                                        // parses the same under a culture that uses commas.
                                        massShift = double.Parse(xmlFile.Value
                                            .Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
                                            .Replace(",", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
                                    }
                                }

                                break;
                        }

                    }

                }
                // Emits the final record, because no later umod:mod element flushes it.
                foreach (Modification.ModPosition position in specificities.Keys)
                {
                    modifications.Add(new Modification(recordID, title,
                    massShift, position, specificities[position]));
                }
            }
            catch (Exception e)
            {
                log.Warn("Cannot parse unimod modifications file \"" + unimodFile + "\"");
                if (recordID != 0) log.Warn("Encountered issue while trying to parse unimod modification ID"
                  + recordID.ToString() + " (" + title + ")");

                log.Error(e.ToString());
                throw;
            }
            finally
            {
                xmlFile.Close();
            }
            return modifications;
        }

        /// <summary>
        /// Creates the result writer first, because the query task records file names in it. Starts
        /// the query reader, waits half a second, and then starts library preparation; both run as
        /// long-running tasks under the shared token, and the method returns without waiting for
        /// either.
        /// </summary>
        public void StartNode()
        {
            resultWriter = new ResultWriterCSV(generalParameters.OutputFile);
            writingResults = false;

            InputTask = Task.Factory.StartNew(() => OpenQuery(tokenSource.Token),
               tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Delay(500).Wait();
            LibraryTask = Task.Factory.StartNew(() => OpenLibraries(tokenSource.Token),
               tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// The first caller marks the node complete and closes the queue for adding, which ends a
        /// consumer blocked in GetConsumingEnumerable. It then cancels the token for the other
        /// tasks, cleans up and logs the exception. The lock serializes callers that pass the flag
        /// check at the same time, and a caller that finds the node already completed returns.
        /// </summary>
        private void AbortNode(Exception ex)
        {
            if(!NodeIsCompleted)
            {
                lock(this)
                {
                    if (NodeIsCompleted) return;
                    NodeIsCompleted = true;
                    inputSpectrumQueue.CompleteAdding();
                    tokenSource.Cancel();
                    CleanupNode();

                    log.Error(ex.Message);
                    log.Error(ex.StackTrace);
                    log.Warn("MS Ana did not complete successfully."
                        + " Please see warnings above or consult the log file.");
                }
            }
        }

        /// <summary>
        /// Releases everything the node opened; each accessor is checked for null because an abort
        /// can come before it was created. Library accessors are terminated while a build is in
        /// progress and are only closed otherwise, which keeps a finished cache on disk.
        /// </summary>
        private void CleanupNode()
        {
            if (inputSpectrumQueue != null) inputSpectrumQueue.Dispose();
            if (queryDatabaseAccessor != null) queryDatabaseAccessor.TerminateDatabase();
            if (inputAccessor != null) inputAccessor.TerminateDatabase();
            if (targetDatabaseAccessor != null)
            {
                if (WritingLibraries)
                {
                    targetDatabaseAccessor.TerminateDatabase();
                }
                else
                {
                    targetDatabaseAccessor.CloseConnection();
                }
            }
            if (decoyDatabaseAccessor != null)
            {
                if (WritingLibraries)
                {
                    decoyDatabaseAccessor.TerminateDatabase();
                }
                else
                {
                    decoyDatabaseAccessor.CloseConnection();
                }
            }

            if (WritingLibraries)
            { 
                // The library was not completed. 
                // Therefore the modification-specific library is removed to not retain 
                // incomplete files that would most likely lead to false (not complete or inacurate) results.
                Directory.Delete(FullPathToLibrary, true);
            }

            if (resultWriter != null) resultWriter.Dispose();
            tokenSource.Dispose();
        }

        /// <summary>
        /// Registers each query file under a source number starting at 1, which the result writer
        /// maps back to the file name, and then streams all spectra into the shared queue with the
        /// shared token. CompleteAdding runs before AllSpectraSent is set, so the queue is already
        /// closed when the search loop acts on the flag. Any failure aborts the node.
        /// </summary>
        private void OpenQuery(CancellationToken token)
        {
            try
            {
                AllSpectraSent = false;

                inputAccessor = new SQLiteSpectrumAccessor(new TextSpectrumContainer(), "");
                int entry = 1;
                foreach (string spectrumFile in generalParameters.SpectrumFileList)
                {
                    inputAccessor.AddSpectrumSource(entry, spectrumFile, parameters);
                    log.Info(string.Format("  Adding query spectrum file {0}", spectrumFile));
                    resultWriter.InputDictionary.Add(entry, Path.GetFileName(spectrumFile));
                    entry++;
                }

                inputAccessor.StreamAllSpectra(inputSpectrumQueue, token);

                inputSpectrumQueue.CompleteAdding();
                AllSpectraSent = true;
            }
            catch (Exception ex)
            {
                log.Warn("Encountered an issue during during query spectrum loading.");
                AbortNode(ex);
            }

        }

        /// <summary>
        /// Static, so only one library preparation runs at a time across all instances in the
        /// process, and two searches cannot build the same folder at once.
        /// </summary>
        public static object blockLibraryImporterThread = new object();
        /// <summary>
        /// Finds the cache folder for the current library files and settings. If the target or
        /// decoy file is missing, it builds both from scratch; otherwise it opens the existing
        /// files.
        /// </summary>
        private void OpenLibraries(CancellationToken token)
        {
            lock (blockLibraryImporterThread)
            {
                Stopwatch stopWatchLibraryPreparation = new Stopwatch();
                stopWatchLibraryPreparation.Start();
                try
                {
                    string librariesDirectory = Path.Combine(generalParameters.AnaDirectory, "Library");
                    
                    // Reuslts in no operation if directory already exists
                    Directory.CreateDirectory(librariesDirectory);
                    // The name comes from GetDatabaseNameString, so the same library file names
                    // and settings lead back to the same folder.
                    FullPathToLibrary = Path.Combine(librariesDirectory, GetDatabaseNameString());
                    Directory.CreateDirectory(FullPathToLibrary);

                    string targetFile = Path.Combine(FullPathToLibrary, "msana_target.sqlite");
                    string decoyFile = Path.Combine(FullPathToLibrary, "msana_decoy.sqlite");

                    // The cache is reused only when both the target and the decoy file exist;
                    // otherwise any leftover file is deleted and both are rebuilt.
                    if (!File.Exists(targetFile) || !File.Exists(decoyFile))
                    {
                        // Set before writing begins, so a failure from here on makes CleanupNode
                        // delete the partial folder.
                        WritingLibraries = true;
                        log.Info("Creating new MS Ana library file for this search configuration ...");

                        // Making sure that remains of earlier incomplete library creation are deleted
                        if (File.Exists(targetFile)) File.Delete(targetFile);
                        if (File.Exists(decoyFile)) File.Delete(decoyFile);

                        targetDatabaseAccessor = new SQLiteSpectrumAccessor(new TextSpectrumContainer(), targetFile);
                        if (decoySearch) decoyDatabaseAccessor = new SQLiteSpectrumAccessor(null, decoyFile);

                        // Library files are numbered from 1 in list order.
                        int entry = 1;
                        // Iterating through libraries and adding each library
                        foreach (string libraryFile in generalParameters.LibraryFileList)
                        {
                            targetDatabaseAccessor.AddSpectrumSource(entry, libraryFile, parameters);
                            log.Info(string.Format("  Adding spectrum library file {0}", libraryFile));
                            entry++;
                        }

                        // Decoy library is only created, if required traget spectra were read succesfully
                        if (decoySearch)
                        {
                            IDecoyLibraryGenerator decoyGenerator;
                            // "Swap Precursor" uses SwapDecoyGenerator; other names map to
                            // sequence decoy types, and unknown names fall back to
                            // ShiftedSequence.
                            if(parameters.DecoyGeneration.Equals("Swap Precursor"))
                            {
                                decoyGenerator = new SwapDecoyGenerator(false);
                            }
                            else
                            {
                                DecoyType decoyType;
                                switch (parameters.DecoyGeneration)
                                {
                                    case "Shift Sequence":
                                        decoyType = DecoyType.ShiftedSequence;
                                        break;
                                    case "Random Sequence":
                                        decoyType = DecoyType.RandomSequence;
                                        break;
                                    case "Reverse Sequence":
                                        decoyType = DecoyType.ReverseSequence;
                                        break;
                                    default:
                                        decoyType = DecoyType.ShiftedSequence;
                                        break;
                                }
                                
                                decoyGenerator = new SequenceDecoyGenerator(decoyType, parameters);
                            }
                            log.Info(string.Format("Constructing new decoy spectrum library using {0} algorithm ...", parameters.DecoyGeneration));
                            // Fills the decoy database from the target accessor and passes the
                            // shared token.
                            decoyGenerator.CreateDecoyLibrarySql(targetDatabaseAccessor, decoyDatabaseAccessor, tokenSource.Token);
                        }

                        // Indexes are created only after all entries have been inserted.
                        targetDatabaseAccessor.CreateIndex();
                        if (decoySearch) decoyDatabaseAccessor.CreateIndex();

                        // Clearing the flag marks the library as complete, so cleanup keeps it
                        // on disk.
                        WritingLibraries = false;
                    }
                    else
                    {
                        log.Info(string.Format("Using existing MS Ana library for this search configuration from {0} ", FullPathToLibrary));

                        log.Temp("Loading target spectrum library ...");
                        // Existing files are opened with a null container.
                        targetDatabaseAccessor = new SQLiteSpectrumAccessor(null, targetFile);
                        if (decoySearch)
                        {
                            log.Temp("Loading decoy spectrum library ...");
                            decoyDatabaseAccessor = new SQLiteSpectrumAccessor(null, decoyFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Encountered an issue during spectral library preparation.");
                    AbortNode(ex);
                }
                finally
                {
                    stopWatchLibraryPreparation.Stop();
                    TimeSpan ts = stopWatchLibraryPreparation.Elapsed;
                    string elapsedTimeLibraryPreparation = "Total time for library preparation was ";
                    // Example: 3725 s prints "1 h 2 min 5 s", 90 s prints "1 min 30 s" and 45 s
                    // prints "45 s"; ts.Hours leaves out whole days.
                    if (ts.TotalHours > 1) elapsedTimeLibraryPreparation = elapsedTimeLibraryPreparation + ts.Hours + " h ";
                    if (ts.TotalMinutes > 1) elapsedTimeLibraryPreparation = elapsedTimeLibraryPreparation + ts.Minutes + " min ";
                    elapsedTimeLibraryPreparation = elapsedTimeLibraryPreparation + ts.Seconds + " s";
                    log.Info(elapsedTimeLibraryPreparation);
                }
            }
        }

        /// <summary>
        /// Builds the name as the first 12 characters of the first library's file name without
        /// extension, "_", the first 12 hex digits of an MD5 of all library file names joined, "-",
        /// and the first 12 hex digits of an MD5 of the parameter string. Example:
        /// "/data/HumanSpectraLib.msp" and "/data/b.msp" give the hash input
        /// "_HumanSpectraLib.msp_b.msp" and the prefix "HumanSpectra". Only file names are hashed,
        /// not directories, and First throws if LibraryFileList is empty.
        /// </summary>
        private string GetDatabaseNameString()
        {
            StringBuilder name = new StringBuilder();
            
            string conc = generalParameters.LibraryFileList
                .Select(item => Path.GetFileName(item))
                .Aggregate("", (a, b) => a + "_" + b);

            string baseName = Path.GetFileNameWithoutExtension(generalParameters.LibraryFileList.First());
            name.Append(baseName.Length <= 12 ? baseName : baseName.Substring(0, 12)); // this part is just for user-friendliness
            name.Append('_');
            name.Append(GetCryptoHash(conc).Substring(0, 12));
            name.Append('-');
            name.Append(GetCryptoHash(parameters.StringCombine()).Substring(0, 12));

            return name.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with MD5 and returns 32 lowercase hex digits, with the dashes
        /// that BitConverter inserts removed.
        /// </summary>
        public string GetCryptoHash(string input)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                return BitConverter.ToString(md5.ComputeHash(bytes))
                    .Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Polls about every six seconds. Each pass blocks until the library task has ended,
        /// searches a full batch whenever the queue holds 10,000 spectra, and, once all spectra
        /// have been sent, searches the remainder and stops. A cancelled token returns early, but
        /// finally still runs, waiting for the last commit, disposing the writer, logging the time
        /// and cleaning up.
        /// </summary>
        public void PerformSearch()
        {
            bool AbortRequested = false;
            Stopwatch stopWatch = new Stopwatch();

            

            try
            {

                while (!AbortRequested)
                {
                    Task.Delay(5000).Wait();

                    if (tokenSource.IsCancellationRequested) return;
                    LibraryTask.Wait();

                    // Started only after the library is ready, so the logged search time leaves
                    // out library preparation.
                    if (!stopWatch.IsRunning) stopWatch.Start();

                    // Example: with 25,000 spectra queued and the reader still running, one pass
                    // searches 10,000; after the reader has finished with 3,000 left, one final
                    // batch of 3,000 runs and the loop ends.
                    if (inputSpectrumQueue.Count >= maximumBatchSize)
                    {
                        TargetDecoySearch(maximumBatchSize);
                    }
                    else if (AllSpectraSent)
                    {
                        AbortRequested = true;

                        // Waiting for the reader makes sure it has finished before the remaining
                        // count is taken.
                        InputTask.Wait();
                        TargetDecoySearch(inputSpectrumQueue.Count);
                    }

                    log.Temp("Reading query spectra ...");
                    Task.Delay(1000).Wait();
                }
            }
            catch (Exception e)
            {
                AbortNode(e);
            }
            finally
            {
                // The last commit must finish before the writer is disposed, or its rows would be
                // lost.
                CommitTask?.Wait();

                if (resultWriter != null)
                {
                    log.Info(string.Format("Search finished. Result File: {0}", resultWriter.OutputPath));
                    resultWriter.Dispose();
                }

                stopWatch.Stop();
                TimeSpan ts = stopWatch.Elapsed;
                string elapsedTimeSearch = "Total time for library search was ";
                if (ts.TotalHours > 1) elapsedTimeSearch = elapsedTimeSearch + ts.Hours + " h ";
                if (ts.TotalMinutes > 1) elapsedTimeSearch = elapsedTimeSearch + ts.Minutes + " min ";
                elapsedTimeSearch = elapsedTimeSearch + ts.Seconds + " s";
                log.Info(elapsedTimeSearch);

                if (!NodeIsCompleted) CleanupNode();
            }
        }

        /// <summary>
        /// Preprocesses and stores the next batch before waiting for the previous commit, so
        /// writing batch n overlaps with preparing batch n+1, while the shared dictionaries are not
        /// replaced during reading. Runs the target search and then the decoy search on the same
        /// query database, starts a new commit task and terminates the query database.
        /// </summary>
        private void TargetDecoySearch(int batchSize)
        {
            numberOfBatch++;

            int numberOfSearchedSpectra = 0;
            int targetHits = 0;
            int decoyHits = 0;

            log.Temp("Preparing query spectra ...");
            CreateBatchDatabase(batchSize, tokenSource.Token);
            numberOfSearchedSpectra = queryDatabaseAccessor.GetNumberOfEntries();

            if (CommitTask != null)
            {
                log.Temp("Writing previous results ...");
                CommitTask.Wait();
            }

            log.Temp(string.Format("Starting target search on {0} spectra", numberOfSearchedSpectra));
            Core.MSAna targetAna = new Core.MSAna(queryDatabaseAccessor, targetDatabaseAccessor, parameters, tokenSource.Token, usedPercentageCores);
            IEnumerable<Result> targetResults = targetAna.Search();

            log.Temp("Collecting target search results ...");
            // Keys are QuerySpectrumID parsed as int; a non-numeric or repeated ID throws, which
            // reaches PerformSearch's catch and aborts the node.
            resultTargetDictionary = targetResults.ToDictionary(result => int.Parse(result.QuerySpectrumID), result => result);
            targetHits = targetAna.hitCounter;

            if (decoySearch)
            {
                log.Temp(string.Format("Starting decoy search on {0} spectra", queryDatabaseAccessor.GetNumberOfEntries()));
                Core.MSAna decoyAna = new Core.MSAna(queryDatabaseAccessor, decoyDatabaseAccessor, parameters, tokenSource.Token, usedPercentageCores) { hitCounter = targetHits };
                IEnumerable<Result> decoyResults = decoyAna.Search();

                log.Temp("Collecting decoy search results ...");
                resultDecoyDictionary = decoyResults.ToDictionary(result => int.Parse(result.QuerySpectrumID), result => result);
                // The decoy counter starts at the target count, so the difference is the decoy
                // count: 800 target hits with a final counter of 830 gives 30 decoy hits.
                decoyHits = decoyAna.hitCounter - targetHits;
            }

            // The commit reads the shared dictionaries in the background; the next batch waits for
            // this task before overwriting them.
            CommitTask = Task.Factory.StartNew(() => CommitResults(),
                tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            this.numberOfSearchedSpectra += numberOfSearchedSpectra;
            log.Info(string.Format("[{0}] Batch search ({1:n0} spectra)  {2:n0} Target PSM  {3:n0} Decoy PSM",
                numberOfBatch, numberOfSearchedSpectra, targetHits, decoyHits));

            if (queryDatabaseAccessor != null) queryDatabaseAccessor.TerminateDatabase();
        }

        /// <summary>
        /// Runs a single search against either the decoy or the target library, with 1 as the core
        /// share, and returns the results as a list.
        /// </summary>
        private List<Result> PerformSearch(SQLiteSpectrumAccessor queryDatabaseAccessor, bool isDecoySearch)
        {
            Core.MSAna ana = new Core.MSAna(queryDatabaseAccessor, isDecoySearch ? decoyDatabaseAccessor : targetDatabaseAccessor, parameters, tokenSource.Token, 1);
            return ana.Search().ToList();
        }

        /// <summary>
        /// Takes up to batchSize entries from the consuming enumerable, which removes them from the
        /// queue and blocks until that many arrive or adding is completed. Preprocesses them in
        /// parallel into a ConcurrentBag, so their order is not kept, and stores them in a new
        /// query accessor with an empty path. Break stops new items from starting once cancellation
        /// is seen.
        /// </summary>
        private void CreateBatchDatabase(int batchSize, CancellationToken token)
        {
            queryDatabaseAccessor = new SQLiteSpectrumAccessor(null, "");
            ConcurrentBag<Spectrum> preprocessedSpectra = new ConcurrentBag<Spectrum>();

            Parallel.ForEach(inputSpectrumQueue.GetConsumingEnumerable().Take(batchSize), (entry, state) =>
            {
                if (token.IsCancellationRequested)
                {
                    state.Break();
                    return;
                }
                preprocessedSpectra.Add(SpectrumProcessingTools.preprocessSpectrum(entry.Item2, parameters));
            });

            queryDatabaseAccessor.AddNewProcessedSpectra(preprocessedSpectra, parameters);
        }

        /// <summary>
        /// With decoys, merges target and decoy results per query ID over the union of both key
        /// sets; the SortedDictionary makes each batch's rows ascend by query ID. Errors abort the
        /// node, and finally clears both dictionaries so the next batch starts empty even after a
        /// failed write.
        /// </summary>
        private void CommitResults()
        {
            try
            {
                SortedDictionary<int, Result> results;
                if (decoySearch)
                {
                    results = new SortedDictionary<int, Result>();
                    foreach (int queryID in resultTargetDictionary.Keys.Union(resultDecoyDictionary.Keys))
                    {
                        results.Add(queryID, Result.MergeResult(resultTargetDictionary[queryID], resultDecoyDictionary[queryID]));
                    }
                }
                else
                    results = new SortedDictionary<int, Result>(resultTargetDictionary);

                if (!writingResults)
                {
                    resultWriter.MaximumRank = maxRank;
                    writingResults = true;
                }

                resultWriter.WriteResult(results);
            }
            catch (Exception e)
            {
                log.Error("Error encountered while writing results.");
                AbortNode(e);
            }
            finally
            {
                resultTargetDictionary.Clear();

                if (decoySearch)
                    resultDecoyDictionary.Clear();
            }
        }
    }

    /// <summary>
    /// Run-level inputs: the folder under which the Library cache is created, the query and library
    /// file lists, the settings file and the output path; LibraryFileList needs at least one entry
    /// to name the cache.
    /// </summary>
    internal class GeneralParameters
    {
        public string AnaDirectory { get; set; } = string.Empty;
        public bool WinSystem { get; set; } = true;
        public List<string> SpectrumFileList { get; set; } = new List<string>();
        public List<string> LibraryFileList { get; set; } = new List<string>();
        public string SettingsFile { get; set; } = string.Empty;
        public string OutputFile { get; set; }
    }
}
