/*
 * Settings and modifications as AnaLibrarySearch.Initialize reads them, and the library spectra
 * as the library build stores them: peak picking, scaling and annotation.
 */
using System.IO;
using System.Linq;
using MSAna.CommandLine;
using MSAna.Core;
using MSAna.Utils;
using Xunit;

namespace MSAna.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Example data lives in a directory resolved from the program directory, and the settings
        /// files below point their unimod file there.
        /// </summary>
        private static readonly string Example = ProgramRun.ExampleDirectory(ProgramRun.ProgramDirectory);
        /// <summary>
        /// One temporary log directory is shared by every test in the class, so log output from all
        /// the tests ends up in the same place.
        /// </summary>
        private static readonly string LogDirectory = Directory.CreateTempSubdirectory("msana-log").FullName;

        /// <summary>
        /// Runs once before any test, so each search logs through the same console logger into
        /// LogDirectory.
        /// </summary>
        static SettingsTests()
        {
            Logger.InitializeLogger(new ConsoleLogger(LogDirectory));
        }

        /// <summary>
        /// Wraps the given XML fragment in a settings root and always appends a unimod_file
        /// element. Each call writes to a new temporary directory, so tests never share a settings
        /// file.
        /// </summary>
        private static SearchParameters Initialize(string settings)
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("msana").FullName, "settings.xml");
            File.WriteAllText(file, "<settings>" + settings + "<unimod_file>" + Path.Combine(Example, "unimod.xml") + "</unimod_file></settings>");
            var search = new AnaLibrarySearch(new GeneralParameters { SettingsFile = file });
            search.Initialize();
            return search.parameters;
        }

        [Fact]
        public void EveryElementIsRead()
        {
            // The scoring ion list "Y, a, z" is expected to keep only y.
            var parameters = Initialize("<decoy_method>Shift Sequence</decoy_method><fragment_type>CID</fragment_type>"
                + "<picking_depth>8</picking_depth><ms1_tolerance unit=\"Da\">0.02</ms1_tolerance>"
                + "<ms2_tolerance unit=\"ppm\">50</ms2_tolerance><scoring_ions>Y, a, z</scoring_ions>");

            Assert.Equal("Shift Sequence", parameters.DecoyGeneration);
            Assert.Equal(MStype.CID, parameters.FragmentationType);
            Assert.Equal(8, parameters.PeakPickingDepth);
            Assert.Equal(0.02, parameters.PrecursorMassTolerance.GetAbsoluteTolerance(500), 9);
            // A ppm tolerance scales with mass: 50 ppm at 500 gives 500 × 50e-6 = 0.025, while the
            // Da value above stays 0.02 at any mass.
            Assert.Equal(0.025, parameters.FragmentMassTolerance.GetAbsoluteTolerance(500), 9);
            Assert.Equal(new[] { Ion.y }, parameters.ScoringIons);
        }

        [Fact]
        public void InvalidValuesAreLoggedAndDefaulted()
        {
            // Every value here is out of range or unknown, so each one should fall back to its
            // default and be logged.
            var parameters = Initialize("<decoy_search>maybe</decoy_search><decoy_method>Palindrome</decoy_method>"
                + "<fragment_type>ETD</fragment_type><picking_depth>60</picking_depth><show_ranks>0</show_ranks>"
                + "<ms1_tolerance unit=\"Da\">2000</ms1_tolerance><scoring_ions>q</scoring_ions>");

            Assert.Equal("Random Sequence", parameters.DecoyGeneration);
            Assert.Equal(MStype.HCD, parameters.FragmentationType);
            Assert.Equal(15, parameters.PeakPickingDepth);
            Assert.Equal(0.005, parameters.PrecursorMassTolerance.GetAbsoluteTolerance(500), 9);
            Assert.Equal(new[] { Ion.b, Ion.y }, parameters.ScoringIons);
            // Single requires exactly one log file under LogDirectory/Log; a second log file there
            // would fail this test.
            var log = ProgramRun.ReadLog(Directory.GetFiles(Path.Combine(LogDirectory, "Log")).Single());
            // The log names some elements differently from the XML, for example fragment_method
            // for fragment_type and MS1_tolerance with the unit appended.
            foreach (var value in new[] { "<decoy_search> \"maybe\"", "<picking_depth> \"60\"", "<show_ranks> \"0\"", "<fragment_method> \"ETD\"", "<MS1_tolerance> \"2000Da\"" })
            {
                Assert.Contains(value, log);
            }
        }

        [Fact]
        public void UnimodGivesOneModificationPerRecordAndPosition()
        {
            // Empty settings still load the unimod file, because Initialize appends it, and this
            // fills AvailableModifications for the lookups below.
            Initialize("");

            var phospho = AvailableModifications.GetModification("Phospho", Modification.ModPosition.Anywhere);
            Assert.Equal(21, phospho.Id);
            Assert.Equal(79.966331, phospho.Mass);
            // Sites are sorted before comparing, so the order in which they are stored does not
            // matter.
            Assert.Equal(new[] { Modification.ModSite.S, Modification.ModSite.T, Modification.ModSite.Y }, phospho.Sites.OrderBy(site => site));
            Assert.Equal(new[] { Modification.ModSite.K }, AvailableModifications.GetModification("Acetyl", Modification.ModPosition.Anywhere).Sites);
            // Acetyl has a separate modification for the N-terminal position, apart from the
            // K-site one for any position.
            Assert.Equal(42.010565, AvailableModifications.GetModification("Acetyl", Modification.ModPosition.N_Terminal).Mass);
        }

        [Fact]
        public void LibrarySpectraArePickedScaledAndAnnotated()
        {
            // A picking depth of 1 should keep one peak per 100 m/z window.
            var parameters = Initialize("<picking_depth>1</picking_depth>");
            var accessor = new SQLiteSpectrumAccessor(new TextSpectrumContainer(), "");

            accessor.AddSpectrumSource(1, Path.Combine(Example, "library", "library.mgf"), parameters);

            // The spectra are read before TerminateDatabase closes the database.
            var peptide = accessor.GetAllSpectra().First();
            accessor.TerminateDatabase();
            Assert.Equal("PEPTIDEK", ChemicalUtils.FormatPeptideSequence(peptide.Peptide));
            // Peaks are grouped by (int)(Mz / 100); for example, 276.1554 falls in window 2, and
            // each window must hold exactly one peak.
            Assert.All(peptide.Peaks.GroupBy(peak => (int)(peak.Mz / 100)), window => Assert.Single(window));
            // Intensities are scaled so that the strongest peak is 100.
            Assert.Equal(100, peptide.Peaks.Max(peak => peak.Intensity));
            var y2 = peptide.Peaks.Single(peak => System.Math.Abs(peak.Mz - 276.1554) < 0.001);
            // The peak at 276.1554 must be annotated as y2 with charge 1.
            Assert.Equal((Ion.y, 2, 1), (y2.Ion, y2.IonIndex, y2.IonCharge));
            Assert.Equal(Ion.b, peptide.Peaks.Single(peak => System.Math.Abs(peak.Mz - 538.2871) < 0.001).Ion);
        }
    }
}
