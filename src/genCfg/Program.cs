/*
 * Command-line entry point that turns three arguments into generated configuration files through a
 * CfgGenerator. Main runs the stages in order: InitConfigurator checks the arguments and
 * initializes the generator, InitSourceData parses the source data, and CreateConfigFiles
 * generates the files and writes untranslated labels per translation map. Each stage reports its
 * own failures on standard error and returns false, which stops the later stages. Main prints a
 * final summary and returns 0 on success and 1 on any failure or exception.
 */
using System;
using System.IO;
using System.Linq;

namespace genCfg
{
    class Program
    {
        static int Main(string[] args)
        {
            // Starts false so that a null generator from InitConfigurator falls through to the
            // failure path and exit code 1. In that case the summary message is empty, so only a
            // blank line reaches standard error.
            bool b_result = false;
            string s_outputMsg = "";
            try
            {
                CfgGenerator genCfgObj = InitConfigurator(args);
                if (genCfgObj != null)
                {
                    // parse the source files
                    b_result = InitSourceData(genCfgObj);

                    if (b_result)
                    {
                        // Zero entries still counts as success: a warning goes to standard output
                        // and Main returns 0 without creating any files.
                        if (genCfgObj.DataEntriesCount > 0)
                        {
                            b_result = CreateConfigFiles(genCfgObj);
                            string result = (b_result == true) ? "SUCCESS" : "FAILED";
                            s_outputMsg = "\n\n" + result + " creating config ID '" + genCfgObj.CfgId + "' file(s) '"
                                + String.Join(", ", genCfgObj.GetOutputFileNames().ToArray()) + "'\n";
                        }
                        else
                        {
                            s_outputMsg = "\nWARNING:  The source data for config ID '" + genCfgObj.CfgId + "' "
                                 + "did not produce any entries.  No configuration files have been created.";
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                b_result = false;
                s_outputMsg = "\nERROR " + ex.GetType() + " exception caught in main().  Msg: '" + ex.Message;
            }

            // don't forget to output!
            if (b_result)
            {
                // The summary goes to standard output on success and to standard error on failure;
                // the exit code below follows the same flag.
                Console.WriteLine(s_outputMsg);
            }
            else
            {
                Console.Error.WriteLine(s_outputMsg);
            }

            if (false == b_result)
            {
                return 1;
            }

            return 0;
        }

        private static CfgGenerator InitConfigurator(string[] aArgs)
        {
            CfgGenerator genCfgObj = null;

            // Exactly three arguments are expected: the config ID, the path of an existing config
            // file and an existing directory, in that order. Each failed check prints the help
            // text with the reason and leaves the result null.
            if (aArgs.Count() != 3)
            {
                PrintHelp("\nERROR during initialization.  Msg: Invalid number of arguments supplied");
            }

            else if (!File.Exists(aArgs[1]))
            {
                PrintHelp("\nERROR during initialization.  Msg: Config file '" + aArgs[1] + "' does not exist");
            }

            else if (!Directory.Exists(aArgs[2]))
            {
                PrintHelp("\nERROR during initialization.  Msg: Directory '" + aArgs[2] + "' does not exist");
            }

            else
            {
                genCfgObj = new CfgGenerator();
                // Init receives the arguments in their original order; when it fails the generator
                // is dropped, so Main skips the remaining stages.
                if (!genCfgObj.Init(aArgs[0],aArgs[1], aArgs[2]))
                {
                    Console.Error.WriteLine("\nFAILED initializing configuration data.  Msg: " + genCfgObj.LastError);
                    genCfgObj = null;
                }
            }


            return genCfgObj;
        }

        private static bool InitSourceData(CfgGenerator aCfgGenerator)
        {
            bool b_result = aCfgGenerator.ParseSourceData();
            if (b_result)
            {          
                // handle any filtered files here
                if (aCfgGenerator.FilteredEntriesCount > 0)
                {
                    // Filtered rows only produce a warning on standard output; parsing still
                    // counts as successful.
                    Console.WriteLine("\nWARNING: Entries have been filtered from the source data.\nDetails can be found in file '" + aCfgGenerator.FilteredEntriesFileName + "'");
                }
            }
            else
            {
                Console.Error.WriteLine("\nFAILED parsing source data for config '" + aCfgGenerator.CfgId +
                    "'.  Msg: " + aCfgGenerator.LastError);
            }

            return b_result;
        }

        private static bool CreateConfigFiles(CfgGenerator aCfgGenerator)
        {
            bool b_result = aCfgGenerator.GenerateCfgFiles();
            if (b_result) 
            {
                string s_undefinedSynopsis;
                // Each translation map with untranslated labels gets a warning and its own file,
                // written with the synopsis text as a header. The first failed write stops the
                // loop and makes the whole step fail, while files already written stay written.
                foreach (string translationId in aCfgGenerator.TranslationMapIds)
                {
                    if (aCfgGenerator.UnTranslatedEntriesCount(translationId) > 0)
                    {
                        s_undefinedSynopsis = "The following labels were not defined in the translation table ID '" + translationId + "'.\n"
                            + "All entries corresponding to the following labels have not been added to the configuration files.\n"
                            + "They must be defined in the translation table in order to be added to the configuration files.\n";

                        Console.WriteLine("\nWARNING: Untranslated entries have been found in the source data.\nThese entries have not been added to "
                            + "the generated configuration files.\nDetails can be found in '" + aCfgGenerator.UnTranslatedFileName(translationId) + "'.");

                        b_result = aCfgGenerator.FlushUnTranslatedToFile(translationId, s_undefinedSynopsis);
                        if (!b_result)
                        {
                            Console.Error.WriteLine("\nFAILED writing untranslated entries to file for config '" + aCfgGenerator.CfgId +
                                "' translation map '" + translationId + "'.  Msg: " + aCfgGenerator.LastError);
                            break;
                        }
                    }
                }
            }
            else
            {
                Console.Error.WriteLine("\nFAILED creating config '" + aCfgGenerator.CfgId + "' files.  Msg: " + aCfgGenerator.LastError);
            }

            return b_result;
        }

        private static void PrintHelp(string aPrependMsg = "") 
        {
            string help = "";
            // An empty message leaves only the help text. A message not ending in a newline gets
            // two newlines, so a blank line separates it from the summary.
            if (aPrependMsg.Length > 0)
            {
                if (false == aPrependMsg.EndsWith("\n"))
                {
                    aPrependMsg += "\n\n";
                }
                help += aPrependMsg;
            }

            help += "\nSUMMARY:\n  Generate configuration files from a set of exported configuration files\n\nUSAGE:\n  "
                + AppDomain.CurrentDomain.FriendlyName + " cfgId sourceFilePath  [/h]\n\nWHERE:\n  Arguments:\n    cfgId\tConfiguration to generate\n    "
                + "cfgFilePath\tAbsolute path to exported CentraLink source files\n    sourceFilePath\tAbsolute path to exported CentraLink source files\n  Options:"
                + "\n    /h\tDisplay this help message";
            // Help goes to standard error because here it is printed only for argument errors.
            Console.Error.WriteLine(help);
        }
    }
}
