/*
 * Searches on the example data as a user runs them: ranked hits and their columns, query folders,
 * the library cache, decoy libraries, and the settings that select and score candidates.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MSAna.Tests
{
    /// <summary>
    /// One run of the README's command with the example settings.
    /// </summary>
    public class ExampleSearch
    {
        /// <summary>
        /// A property initializer runs before the constructor body, so the working copy exists when
        /// the search starts; as a class fixture, this one search serves every test in SearchTests,
        /// and tests that change settings make their own ProgramRun.
        /// </summary>
        public ProgramRun Run { get; } = new ProgramRun();
        public string Output { get; }

        public ExampleSearch()
        {
            // Names the files directly, where the other runs pass folders or rely on the defaults.
            Output = Run.Run("-spec spectra/query.mgf -lib library/library.mgf -para settings.xml");
        }
    }

    [Collection("program")]
    public class SearchTests : IClassFixture<ExampleSearch>
    {
        private readonly ExampleSearch example;

        public SearchTests(ExampleSearch example)
        {
            this.example = example;
        }

        [Fact]
        public void NoisyCopyRanksItsLibraryPeptideAboveItsDecoy()
        {
            var rows = example.Run.Rows();

            var query = rows.Where(row => row["SpectrumID"] == "1").ToList();
            // Rows of one query come in rank order: the library peptide first as target, then its
            // decoy.
            Assert.Equal(("1", "0", "PEPTIDEK"), (query[0]["Rank"], query[0]["Decoy"], query[0]["Sequence"]));
            Assert.Equal(("2", "1"), (query[1]["Rank"], query[1]["Decoy"]));
            Assert.True(double.Parse(query[0]["AnaScore"]) > double.Parse(query[1]["AnaScore"]));
            // Query 4 matches nothing, which is why the summary counts 4 target and 4 decoy PSMs
            // for 5 spectra.
            Assert.DoesNotContain(rows, row => row["SpectrumID"] == "4");
            Assert.Contains("[1] Batch search (5 spectra)  4 Target PSM  4 Decoy PSM", example.Output);
        }

        [Fact]
        public void ModifiedHitsFollowEncodeModifications()
        {
            var targets = example.Run.Rows().Where(row => row["Decoy"] == "0").ToDictionary(row => row["SpectrumID"]);

            // In the expected strings, the number before the first '/' equals the count of
            // modifications listed after it, and an unmodified hit expects just 0.
            Assert.Equal(("ACDEFGHIK", "1/1,C,Carbamidomethyl"), (targets["2"]["Sequence"], targets["2"]["Modification"]));
            Assert.Equal(("LGSPEGK", "2/0,L,Acetyl/2,S,Phospho"), (targets["5"]["Sequence"], targets["5"]["Modification"]));
            Assert.Equal("0", targets["1"]["Modification"]);
        }

        [Fact]
        public void QueryFolderGivesEachFileItsOwnID()
        {
            var run = new ProgramRun();
            // A second copy of query.mgf makes the folder hold two files with identical spectra.
            File.Copy(Path.Combine(run.WorkDir, "spectra", "query.mgf"), Path.Combine(run.WorkDir, "spectra", "more.mgf"));

            run.Run("-spec spectra -lib library -para settings.xml");

            var files = run.Rows().Select(row => (row["FileID"], row["FileName"])).Distinct().OrderBy(file => file.Item1).ToList();
            Assert.Equal(new[] { "1", "2" }, files.Select(file => file.Item1));
            // Which file gets which ID is not fixed, so only the set of names is compared.
            Assert.Equal(new[] { "more.mgf", "query.mgf" }, files.Select(file => file.Item2).OrderBy(name => name));
            // The third query has no SCANS line, so its title query_3 serves as its scan, as
            // ReadSpectra sets it; query 4 has no hit and so no row.
            Assert.Equal(new[] { "2001", "2002", "query_3", "2005" }, run.Rows().Where(row => row["FileID"] == "1").Select(row => row["SpectrumScan"]).Distinct());
        }

        [Fact]
        public void LibraryCacheIsReusedForTheSameSettingsOnly()
        {
            // Emptied first so that the first run must build the library and the folder count
            // below covers these runs only.
            ProgramRun.ClearLibraryCache();
            var first = new ProgramRun();
            var second = new ProgramRun();
            var changed = new ProgramRun();
            // Only the fragment tolerance differs, and that must be enough to need a separate
            // library.
            changed.Set("ms2_tolerance", "0.02", "Da");

            Assert.Contains("Creating new MS Ana library", first.Run());
            Assert.Contains("Using existing MS Ana library", second.Run());
            Assert.Contains("Creating new MS Ana library", changed.Run());

            // A cached library must give the same rows, cell for cell, as a freshly built one.
            Assert.Equal(first.Rows().SelectMany(row => row.Values), second.Rows().SelectMany(row => row.Values));
            // One folder for the example settings, shared by first and second, and one for the
            // changed settings.
            Assert.Equal(2, Directory.GetDirectories(ProgramRun.LibraryCache).Length);
            Assert.All(Directory.GetDirectories(ProgramRun.LibraryCache), folder => Assert.Equal(
                new[] { "msana_decoy.sqlite", "msana_target.sqlite" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name)));
        }

        [Fact]
        public void UnknownModificationStopsTheBuildWithoutPartialLibrary()
        {
            var run = new ProgramRun();
            var library = Path.Combine(run.WorkDir, "library", "library.mgf");
            // Written at the working copy's root, with an unknown modification name put into the
            // SEQ line of PEPTIDEK.
            File.WriteAllText(Path.Combine(run.WorkDir, "broken.mgf"), File.ReadAllText(library).Replace("SEQ=PEPTIDEK", "SEQ=PEPT[Foo]IDEK"));

            var output = run.Run("-spec spectra -lib broken.mgf -para settings.xml");

            Assert.Contains("MS Ana did not complete successfully", output);
            // The failure comes during the library build, after a successful start.
            Assert.DoesNotContain("did not start successfully", output);
            Assert.Contains("Unknown modification 'Foo' in peptide PEPT[Foo]IDEK", ProgramRun.ReadLog());
            // No cache folder for the broken library may be left behind.
            Assert.DoesNotContain(Directory.GetDirectories(ProgramRun.LibraryCache), folder => Path.GetFileName(folder).StartsWith("broken_"));
        }

        [Fact]
        public void UnreadableUnimodFileStopsTheStart()
        {
            var run = new ProgramRun();
            // The start fails before any search, and the reason appears only in the log.
            run.Set("unimod_file", "missing.xml");

            var output = run.Run();

            Assert.Contains("MS Ana did not start successfully", output);
            Assert.Contains("Cannot parse unimod modifications file \"missing.xml\"", ProgramRun.ReadLog());
        }

        /// <summary>
        /// The expected decoy of query 1's PEPTIDEK hit under each method; Swap Precursor yields
        /// another library peptide, not a rearranged one.
        /// </summary>
        [Theory]
        [InlineData("Reverse Sequence", "EDITPEPK")]
        [InlineData("Shift Sequence", "EPTIDEPK")]
        [InlineData("Random Sequence", "PEITEDPK")]
        [InlineData("Swap Precursor", "LGSPEGK")]
        public void DecoyMethodsGiveTheirDecoyPeptides(string method, string decoy)
        {
            var run = new ProgramRun();
            run.Set("decoy_method", method);

            run.Run();

            var hit = run.Rows().Single(row => row["SpectrumID"] == "1" && row["Decoy"] == "1");
            Assert.Equal(decoy, hit["Sequence"]);
        }

        [Fact]
        public void NoDecoySearchWritesTargetRowsOnlyAndKeepsItsLibrary()
        {
            // Cleared so that the listing below sees only the library this run builds.
            ProgramRun.ClearLibraryCache();
            var run = new ProgramRun();
            run.Set("decoy_search", "false");

            var output = run.Run();

            Assert.Contains("4 Target PSM  0 Decoy PSM", output);
            Assert.Equal(new[] { "0" }, run.Rows().Select(row => row["Decoy"]).Distinct());
            // Without decoy search only the target database is written.
            Assert.Equal(new[] { "msana_target.sqlite" }, Directory.GetDirectories(ProgramRun.LibraryCache)
                .SelectMany(Directory.GetFiles).Select(Path.GetFileName));
        }

        [Fact]
        public void ShowRanksLimitsTheScoreLevels()
        {
            var run = new ProgramRun();
            run.Set("show_ranks", "1");

            run.Run();

            // A show_ranks of 1 keeps only the best score level, which gives one target row for
            // each of the four queries with a hit.
            Assert.Equal(4, run.Rows().Count);
            Assert.All(run.Rows(), row => Assert.Equal(("1", "0"), (row["Rank"], row["Decoy"])));
        }

        [Theory]
        [InlineData("ppm", "0.001", 0)]
        [InlineData("Da", "0.01", 4)]
        public void PrecursorToleranceSelectsTheCandidates(string unit, string tolerance, int queriesWithHits)
        {
            var run = new ProgramRun();
            // Set replaces both the value and the unit attribute of ms1_tolerance; 0.001 ppm must
            // give no hits, while 0.01 Da must give hits for four queries.
            run.Set("ms1_tolerance", tolerance, unit);

            var output = run.Run();

            Assert.Contains("(5 spectra)  " + queriesWithHits + " Target PSM", output);
            Assert.Equal(queriesWithHits, run.Rows().Select(row => row["SpectrumID"]).Distinct().Count());
        }

        [Fact]
        public void ScoringIonsLimitThePeaksScored()
        {
            var run = new ProgramRun();
            run.Set("scoring_ions", "y");

            run.Run();

            var hit = run.Rows().First(row => row["SpectrumID"] == "1");
            // With only y ions scoring, the score counts must equal the y counts, and the total
            // must differ, showing that other ion types were annotated.
            Assert.Equal((hit["yIonNumber"], hit["yIonNumberMatched"]), (hit["scoreIonNumber"], hit["scoreIonNumberMatched"]));
            Assert.NotEqual(hit["totalIonNumber"], hit["scoreIonNumber"]);
        }
    }
}
