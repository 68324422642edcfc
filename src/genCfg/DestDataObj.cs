/*
 * Collects output lines in memory and writes them to one file in a chosen directory. Init sets the
 * directory, file name and optional field separator, and Add joins an array of fields into one
 * line. Exists checks the lines gathered so far, and Flush writes them all in the order added,
 * replacing any existing file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace genCfg
{
    public class DestData
    {
        private string lastError;
        private string userDirectory;
        private string outputFileName;
        private char? fieldSeperator;
        /// <summary>
        /// Lines waiting to be written, kept in Add order and never deduplicated.
        /// </summary>
        private List<string> cfgEntries;

        public char? FieldSeperator
        {
            get { return fieldSeperator; }
            set { fieldSeperator = value; }
        }

        public string LastError
        {
            get { return lastError; }
        }

        public string OutputFileName
        {
            get { return outputFileName; }
        }

        public DestData()
        {
            lastError = "NO ERROR";
            userDirectory = "";
            outputFileName = "";
            fieldSeperator = null;
            cfgEntries = new List<string>();
        }

        public bool Init(string aUserDirectory, string aOutputFileName, char? aFieldSeperator)
        {
            bool b_result = true;
            userDirectory = aUserDirectory;
            // A trailing directory separator is appended when missing; Init reports true in every
            // case.
            if (!userDirectory.EndsWith(Path.DirectorySeparatorChar))
            {
                userDirectory += Path.DirectorySeparatorChar;
            }
            outputFileName = aOutputFileName;
            fieldSeperator = aFieldSeperator;

            return b_result;
        }

        public bool Add(string[] aItems)
        {
            bool b_result = true;
            cfgEntries.Add(createDataItem(aItems));
            return b_result;
        }

        public bool Clear()
        {
            cfgEntries.Clear();
            return true;
        }

        public bool Exists(string aEntry)
        {
            // Matches a whole stored line exactly, not a field within it.
            return cfgEntries.Contains(aEntry);
        }

        public bool Exists(Regex aRegEx)
        {
            // True as soon as any stored line matches the pattern anywhere in it; false for an
            // empty list.
            foreach (string s_entry in cfgEntries)
            {
                if (aRegEx.IsMatch(s_entry))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Flush()
        {
            bool b_result = true;
            try
            {
                string s_outputFilePath = Path.Combine(userDirectory, outputFileName);
                // File.CreateText creates or truncates the file, so each Flush rewrites the whole
                // file from the current list. Any exception, such as a missing directory, is
                // caught and reported through LastError.
                using (StreamWriter configFile = File.CreateText(s_outputFilePath))
                {
                    foreach (string cfgEntry in cfgEntries)
                    {
                        configFile.WriteLine(cfgEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                b_result = false;
                lastError = ex.GetType() + " exception caught in DestData.Flush().  Msg: '" + ex.Message;
            }

            return b_result;
        }

        private string createDataItem(string[] aItems)
        {
            string s_result = "";
            for (int i_index = 0; i_index < aItems.Length; i_index++)
            {
                s_result += aItems[i_index];
                // The separator goes only between fields: {"a","b","c"} with ',' gives "a,b,c".
                // With no separator the fields run together as "abc", and an empty array gives an
                // empty line.
                if ((fieldSeperator != null) && (i_index + 1 < aItems.Length))
                {
                    s_result += fieldSeperator;
                }
            }
            return s_result;
        }
    }
}
