/*
 * Runs the generator in-process on a private temporary copy of the example folder and checks its
 * exit code, console messages and output files. Each test object creates its own folder and
 * Dispose deletes it; xunit builds a new instance per test, so no test sees another's files.
 * editConfig rewrites genCfg.xml from the unedited example text, and run invokes the assembly
 * entry point with Console.Out and Console.Error redirected to string writers, restoring them
 * afterwards. A test may call editConfig and run several times, since each edit starts over from
 * the original config.
 */
using System;
using System.IO;
using Xunit;

namespace genCfg.Tests
{
    // Each test runs the program through its entry point on a copy of example/ in a temporary folder.
    // The tests share Console, so they stay in this one class, which xunit runs one test at a time.
    public class GenCfgTests : IDisposable
    {
        private string userDirectory;
        private string cfgFilePath;
        private string exampleConfig;

        public GenCfgTests()
        {
            // The Guid in "N" format is 32 hex digits with no hyphens, so every instance gets a
            // distinct folder name even when old folders were left behind.
            userDirectory = Path.Combine(Path.GetTempPath(), "genCfg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(userDirectory);
            // Directory.GetFiles is not recursive, so only the top-level files of example are
            // copied; File.Copy without overwrite cannot clash here because the folder is new.
            foreach (string filePath in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "example")))
            {
                File.Copy(filePath, Path.Combine(userDirectory, Path.GetFileName(filePath)));
            }
            cfgFilePath = Path.Combine(userDirectory, "genCfg.xml");
            // Read before any edit, so this stays the pristine text that every editConfig call
            // starts from.
            exampleConfig = File.ReadAllText(cfgFilePath);
        }

        public void Dispose()
        {
            // The recursive delete also removes the .cfg and report files the run wrote into the
            // folder.
            Directory.Delete(userDirectory, true);
        }

        // write the example config with each pair of strings replaced: old, new, old, new...
        private void editConfig(params string[] aReplacements)
        {
            // Starting from exampleConfig rather than the file on disk means edits never pile up
            // across calls; a second call must repeat any earlier replacement it still needs.
            string s_config = exampleConfig;
            // The arguments must come in old/new pairs, because ii + 1 is read for each old
            // string.
            for (int ii = 0; ii < aReplacements.Length; ii += 2)
            {
                // If the example config no longer contains the old text, the test fails here
                // instead of silently running the unedited config; Replace then changes every
                // occurrence, not just the first.
                Assert.Contains(aReplacements[ii], s_config);
                s_config = s_config.Replace(aReplacements[ii], aReplacements[ii + 1]);
            }
            File.WriteAllText(cfgFilePath, s_config);
        }

        // returns the exit code, the standard output and the standard error
        private (int exitCode, string output, string error) run(params string[] aArgs)
        {
            // The previous writers are kept so the finally block can restore them even when the
            // entry point throws.
            TextWriter oldOut = Console.Out;
            TextWriter oldError = Console.Error;
            StringWriter outWriter = new StringWriter();
            StringWriter errorWriter = new StringWriter();
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                // Main receives the whole argument array as its single parameter, hence the
                // object[] wrapper; the cast assumes Main returns int.
                int i_exitCode = (int)typeof(CfgGenerator).Assembly.EntryPoint.Invoke(null, new object[] { aArgs });
                // The writers are read inside try, before finally swaps the console back, so
                // everything Main printed is captured.
                return (i_exitCode, outWriter.ToString(), errorWriter.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        private (int exitCode, string output, string error) runExample()
        {
            // The example run passes the config ID, the config file path and the user directory.
            return run("lis", cfgFilePath, userDirectory);
        }

        private string[] readLines(string aFileName)
        {
            return File.ReadAllLines(Path.Combine(userDirectory, aFileName));
        }

        [Fact]
        public void ExampleRun_WritesConfigFilesAndReports()
        {
            // a relative user directory; the map file writes its entries one after another
            string oldDirectory = Environment.CurrentDirectory;
            // The parent of the temporary folder becomes the working directory so the bare folder
            // name passed as the third argument resolves to it.
            Environment.CurrentDirectory = Path.GetDirectoryName(userDirectory);
            var rslt = run("lis", cfgFilePath, Path.GetFileName(userDirectory));
            Environment.CurrentDirectory = oldDirectory;

            Assert.Equal(0, rslt.exitCode);
            // The report line lists both files the 'lis' config writes.
            Assert.Contains("SUCCESS creating config ID 'lis' file(s) 'lisTests.cfg, descriptions.cfg'", rslt.output);
            // the inline map 'instruments' comes before the map file 'specimens': both translate
            Assert.Equal(new[] { "Code;TestName;Instrument;Specimen;Site",
                "1001;GLU;ADVIA;Serum;MAIN", "1003;K+;ADVIA;Plasma;MAIN", "1003;K+;MANUAL;Plasma;MAIN", "1005;UA;ADVIA;Urine;MAIN" },
                readLines("lisTests.cfg"));
            // Unlike lisTests.cfg, descriptions.cfg keeps code 1004 and is tab-separated.
            Assert.Equal(new[] { "Code\tDescription",
                "1001\tGlucose, serum", "1003\tPotassium", "1003\tPotassium", "1004\tC-reactive protein", "1005\tNo description" },
                readLines("descriptions.cfg"));

            // one GLU duplicate, and NA on two instruments that translate differently (both dropped)
            Assert.Contains("Details can be found in file 'filteredEntries.txt'", rslt.output);
            string[] filtered = readLines("filteredEntries.txt");
            // The first three lines of the report are a header; the slice from index 3 starts at a
            // blank line followed by one label per filtered entry.
            Assert.StartsWith("2 entries have been filtered", filtered[0]);
            // The slice filtered[3..] uses a C# range, so a report with fewer than three lines
            // would fail the test by throwing.
            Assert.Equal(new[] { "", "GLU", "NA" }, filtered[3..]);

            // allowUndefined="true": the undefined instrument label is reported, its row left out
            Assert.Contains("Details can be found in 'undefinedInstruments.txt'.", rslt.output);
            string[] undefined = readLines("undefinedInstruments.txt");
            // The first line names the translation table whose label was undefined.
            Assert.Contains("translation table ID 'instruments'", undefined[0]);
            Assert.Equal(new[] { "", "Dimension" }, undefined[3..]);
        }

        [Fact]
        public void Filters_DropInitialEntryUnlessPreserved_ExportOnlyWhenAsked()
        {
            // Two edits: the duplicates filter neither keeps its first entry nor exports, while
            // the instruments translation keeps its initial entry.
            editConfig("id=\"duplicates\" preserveInitialEntry=\"true\" exportFilteredEntry=\"true\"",
                "id=\"duplicates\" preserveInitialEntry=\"false\" exportFilteredEntry=\"false\"",
                "translationId=\"instruments\" preserveInitialEntry=\"false\"",
                "translationId=\"instruments\" preserveInitialEntry=\"true\"");

            var rslt = runExample();

            Assert.Equal(0, rslt.exitCode);
            // both GLU rows dropped, the first NA kept, K on the ignored MANUAL instrument kept
            Assert.Equal(new[] { "Code;TestName;Instrument;Specimen;Site",
                "1002;NA;ADVIA;Serum;MAIN", "1003;K+;ADVIA;Plasma;MAIN", "1003;K+;MANUAL;Plasma;MAIN", "1005;UA;ADVIA;Urine;MAIN" },
                readLines("lisTests.cfg"));
            string[] filtered = readLines("filteredEntries.txt");
            // With exportFilteredEntry off for duplicates, GLU no longer appears in the report,
            // leaving one counted entry, NA.
            Assert.StartsWith("1 entries have been filtered", filtered[0]);
            Assert.Equal(new[] { "", "NA" }, filtered[3..]);
        }

        [Fact]
        public void FieldExceptions_RewriteOrSkipEntries()
        {
            // A standalone config that reads tests.csv and rewrites fields through exceptions; the
            // expected output shows Code 1001 written as 01, the Dimension row skipped, K+ on a
            // non-ADVIA 1800 instrument written as OTHER, and an empty description replaced by the
            // first column, as UA shows.
            File.WriteAllText(Path.Combine(userDirectory, "exceptions.xml"),
                "<configs><config id=\"exceptions\">"
                + "<sourceData allowNoParsedData=\"false\"><srcFiles><srcFile id=\"tests.csv\"/></srcFiles>"
                + "<sqlStatement>SELECT TestName, Instrument, Code, Specimen, Description FROM [tests.csv] ORDER BY Code, Instrument</sqlStatement>"
                + "<filters outputFileName=\"filtered.txt\" outputColumnIndex=\"0\"><basicDuplicates id=\"duplicates\" preserveInitialEntry=\"true\" exportFilteredEntry=\"true\">"
                + "<columnCompare index=\"0\"/><columnCompare index=\"1\"/></basicDuplicates></filters>"
                + "</sourceData><destData><cfgFile id=\"exceptions\" fileName=\"exceptions.cfg\" fieldSeperator=\"_SEMICOLON_\"><fields>"
                + "<field id=\"Name\" srcDataColumnIdx=\"0\" translationId=\"_NULL_\"><exceptions>"
                + "<exception id=\"written\" operator=\"_DATA_SET_CONTAINS_\" value=\"/^@0_SEMICOLON_/\" result=\"_SKIP_ENTRY_\"/>"
                + "</exceptions></field>"
                + "<field id=\"Code\" srcDataColumnIdx=\"2\" translationId=\"_NULL_\"><exceptions>"
                + "<exception id=\"short\" operator=\"_SUBSTRING_\" value=\"2,4\" result=\"_NULL_\"/>"
                + "</exceptions></field>"
                + "<field id=\"Instrument\" srcDataColumnIdx=\"1\" translationId=\"_NULL_\"><exceptions>"
                + "<exception id=\"noDimension\" operator=\"_EQUALS_\" value=\"Dimension\" result=\"_SKIP_ENTRY_\"/>"
                + "<exception id=\"other\" operator=\"_NOT_EQUALS_\" value=\"ADVIA 1800\" result=\"OTHER\"/>"
                + "</exceptions></field>"
                + "<field id=\"Description\" srcDataColumnIdx=\"4\" translationId=\"_NULL_\"><exceptions>"
                + "<exception id=\"noDescription\" operator=\"_EQUALS_\" value=\"_EMPTY_\" result=\"@0\"/>"
                + "</exceptions></field>"
                + "</fields></cfgFile></destData></config></configs>");

            var rslt = run("exceptions", Path.Combine(userDirectory, "exceptions.xml"), userDirectory);

            Assert.Equal(0, rslt.exitCode);
            Assert.Equal(new[] { "Name;Code;Instrument;Description",
                "GLU;01;ADVIA 1800;Glucose, serum", "NA;02;ADVIA 1800;Sodium", "K+;03;OTHER;Potassium", "UA;05;ADVIA 1800;UA" },
                readLines("exceptions.cfg"));
            // Only the GLU duplicate is exported to filtered.txt, in column 0 as outputColumnIndex
            // sets.
            Assert.Equal(new[] { "", "GLU" }, readLines("filtered.txt")[3..]);
        }

        [Fact]
        public void UndefinedLabelNotAllowed_Fails()
        {
            // allowUndefined="true" is the example's own run
            editConfig("allowUndefined=\"true\"", "allowUndefined=\"false\"");

            var rslt = runExample();

            Assert.Equal(1, rslt.exitCode);
            // Failure messages go to standard error, not standard output.
            Assert.Contains("FAILED creating config 'lis' files.  Msg: Translation ID 'instruments' DOES NOT DEFINE 'Dimension'", rslt.error);
        }

        [Fact]
        public void NoSourceRows_FailUnlessAllowed()
        {
            // The WHERE clause is inserted before ORDER BY so the query stays valid but matches no
            // row.
            string s_orderBy = "ORDER BY Code, Instrument";
            editConfig(s_orderBy, "WHERE Code = '0000' " + s_orderBy);
            var rslt = runExample();
            Assert.Equal(1, rslt.exitCode);
            Assert.Contains("FAILED parsing source data for config 'lis'.  Msg: Failed to retrieve any data after Parse()", rslt.error);

            // This call starts again from the example text, so it repeats the WHERE edit and also
            // flips allowNoParsedData.
            editConfig(s_orderBy, "WHERE Code = '0000' " + s_orderBy, "allowNoParsedData=\"false\"", "allowNoParsedData=\"true\"");
            rslt = runExample();
            Assert.Equal(0, rslt.exitCode);
            Assert.Contains("did not produce any entries.  No configuration files have been created.", rslt.output);
            // With no entries the run succeeds but writes no config file.
            Assert.False(File.Exists(Path.Combine(userDirectory, "lisTests.cfg")));
        }

        [Fact]
        public void InvalidArgumentsAndConfig_FailWithMessage()
        {
            string s_missing = Path.Combine(userDirectory, "missing");
            // Only two arguments, so the user directory is missing.
            var rslt = run("lis", cfgFilePath);
            Assert.Equal(1, rslt.exitCode);
            Assert.Contains("Invalid number of arguments supplied", rslt.error);
            Assert.Contains("USAGE:", rslt.error);
            rslt = run("lis", s_missing + ".xml", userDirectory);
            Assert.Equal(1, rslt.exitCode);
            Assert.Contains("Config file '" + s_missing + ".xml' does not exist", rslt.error);
            Assert.Contains("USAGE:", rslt.error);
            rslt = run("lis", cfgFilePath, s_missing);
            Assert.Equal(1, rslt.exitCode);
            Assert.Contains("Directory '" + s_missing + "' does not exist", rslt.error);
            Assert.Contains("USAGE:", rslt.error);

            // Each case holds the old text, its replacement, and the tail of the expected error
            // message.
            string[][] cases =
            {
                new[] { "<srcFile id=\"tests.csv\"/>", "<srcFile id=\"missing.csv\"/>", "File 'missing.csv' does not exist in directory" },
                new[] { "translationId=\"specimens\"", "translationId=\"units\"", "Translation ID 'units' is not defined in the 'lisTests' configuration" },
                new[] { "id=\"specimens\" dataFileName", "id=\"samples\" dataFileName", "Element name 'translationMap' id 'samples' does not exist in file '" },
                new[] { "basicDuplicates", "fuzzyDuplicates", "Unsupported filter 'fuzzyDuplicates' defined in config file 'lis'" },
                new[] { "_SEMICOLON_", "_PIPE_", "Invalid field seperator '_PIPE_' parsed" },
            };
            foreach (string[] errorCase in cases)
            {
                // Because editConfig starts from the pristine config, each case breaks exactly one
                // setting.
                editConfig(errorCase[0], errorCase[1]);
                rslt = runExample();
                Assert.Equal(1, rslt.exitCode);
                // Every case fails during configuration initialization, before any source data is
                // parsed.
                Assert.Contains("FAILED initializing configuration data.  Msg: " + errorCase[2], rslt.error);
            }
        }
    }
}
