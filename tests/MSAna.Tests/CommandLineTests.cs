/*
 * The command line as a user meets it: usage text, argument checks with their messages, the
 * monthly log, and the default run on the example data.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MSAna.Tests
{
    /// <summary>
    /// Disabling parallelization runs the test classes of this collection one at a time and apart
    /// from other collections, since every run writes the same monthly log and library cache under
    /// the program directory.
    /// </summary>
    [CollectionDefinition("program", DisableParallelization = true)]
    public class ProgramCollection
    {
    }

    [Collection("program")]
    public class CommandLineTests
    {
        /// <summary>
        /// The -h or -help option, placed anywhere in the arguments, even beside valid options or a
        /// stray token, must print usage.
        /// </summary>
        [Theory]
        [InlineData("-h")]
        [InlineData("-help")]
        [InlineData("-spec spectra -lib library -para settings.xml -h")]
        [InlineData("-h -spec spectra -lib library x")]
        public void HelpPrintsUsage(string arguments)
        {
            var output = new ProgramRun().Run(arguments);

            Assert.Contains("Usage: MSAna.exe -spec spectrumFile -lib spectrumLibrary -para settings.xml", output);
            // Only the text after the first "Usage" is checked, so no search may start once usage
            // is printed.
            Assert.DoesNotContain("Starting MS Ana Search", output.Split("Usage")[1]);
        }

        /// <summary>
        /// Each case breaks one input; a repeated -lib or -spec must not hide the missing other
        /// option, and an option followed directly by another option has no value.
        /// </summary>
        [Theory]
        [InlineData("-lib library -para settings.xml -lib library", "No spectrum file or folder provided!")]
        [InlineData("-spec none.mgf -lib library -para settings.xml", "Cannot find spectrum file or folder 'none.mgf'")]
        [InlineData("-spec empty -lib library -para settings.xml", "No supported spectrum files found in folder 'empty'")]
        [InlineData("-spec settings.xml -lib library -para settings.xml", "Cannot parse spectrum file: 'settings.xml'. Only .mgf files are supported!")]
        [InlineData("-spec spectra -para settings.xml -spec spectra", "No library file or folder provided!")]
        [InlineData("-spec spectra -lib none -para settings.xml", "Cannot find library file or folder 'none'")]
        [InlineData("-spec spectra -lib empty -para settings.xml", "No supported library files found in folder 'empty'")]
        [InlineData("-spec spectra -lib unimod.xml -para settings.xml", "Cannot parse library file: 'unimod.xml'. Only .mgf files are supported!")]
        [InlineData("-spec spectra -lib library -para none.xml", "Cannot find settings file: none.xml")]
        [InlineData("-spec spectra -lib library -para spectra/query.mgf", "Cannot parse settings file: spectra/query.mgf. Only .xml files are supported!")]
        [InlineData("-lib library -para settings.xml -spec -para", "missing value for parameter -spec")]
        [InlineData("-spec spectra -lib library -set settings.xml", "invalid parameter -set found")]
        public void ArgumentChecksReportTheirMessage(string arguments, string message)
        {
            var run = new ProgramRun();
            // ProgramRun copies files only, so the empty folder that two cases need is made here.
            Directory.CreateDirectory(Path.Combine(run.WorkDir, "empty"));

            var output = run.Run(arguments);

            Assert.Contains(message, output);
            // The run must stop at the check, before any query file is added.
            Assert.DoesNotContain("Adding query spectrum file", output);
        }

        [Fact]
        public void EachRunAppendsToTheMonthlyLog()
        {
            var run = new ProgramRun();
            run.Run("-spec spectra -lib library -para settings.xml");
            // Read after a successful run, so that the next run's text can be told apart from it.
            var before = ProgramRun.ReadLog();

            run.Run("-spec none.mgf -lib library -para settings.xml");

            var log = ProgramRun.ReadLog();
            // The earlier content must remain as a prefix, so each run has to append to the log
            // rather than rewrite it.
            Assert.StartsWith(before, log);
            Assert.Contains("Cannot find spectrum file or folder 'none.mgf'", log.Substring(before.Length));
        }

        [Fact]
        public void DefaultRunSearchesTheExampleData()
        {
            var run = new ProgramRun();

            var output = run.Run();

            Assert.Contains("No arguments given. Default parameters will be used", output);
            Assert.Contains("Adding query spectrum file ./spectra/query.mgf", output);
            Assert.Contains("Library Files: ./library", output);
            // Distinct keeps first-seen order, so rows must come grouped by query in file order;
            // query 4, which finds no hit, has no row.
            Assert.Equal(new[] { "1", "2", "3", "5" }, run.Rows().Select(row => row["SpectrumID"]).Distinct());
        }
    }
}
