/*
 * Holds a lookup table from lower-cased source labels to output values, loaded from XML, and
 * records labels for which no translation was found. InitTranslationData reads the child elements
 * of a translationMap element in one of two layouts chosen by Format, so Format must be set first.
 * Translate then looks labels up, AddUndefinedEntry collects misses, and FlushUndefinedEntries
 * writes them to UndefinedFileName in UserDirectory. A repeated key or an unknown format fails the
 * load and discards the table.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace genCfg
{
    public class TranslationMap
    {
        private string id;
        private string userDirectory;
        private string dataFileName;
        private string format;
        private bool b_allowUndefined;
        private string undefinedFileName; // this is the exclusion file for untranslated entries
        private string lastError;
        /// <summary>
        /// Keys are stored lower-cased by the loader; values keep the case they had in the XML.
        /// </summary>
        private Dictionary<string, string> transData;
        /// <summary>
        /// A set, so a label added more than once is written and counted once.
        /// </summary>
        private HashSet<string> undefinedEntries;

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public string UserDirectory
        {
            get { return userDirectory; }
            set { userDirectory = value; }
        }

        public string DataFileName
        {
            get { return dataFileName; }
            set { dataFileName = value; }
        }

        public string Format
        {
            get { return format; }
            set { format = value; }
        }

        public bool AllowUndefined
        {
            get { return b_allowUndefined; }
            set { b_allowUndefined = value; }
        }

        public string UndefinedFileName
        {
            get { return undefinedFileName; }
            set { undefinedFileName = value; }
        }

        public int UndefinedCount
        {
            // Counts distinct labels only.
            get { return undefinedEntries.Count; }
        }

        public string LastError
        {
            get { return lastError; }
        }

        public TranslationMap()
        {
            id = "";
            userDirectory = "";
            dataFileName = "";
            format = "";
            b_allowUndefined = false;
            undefinedFileName = "";
            lastError = "NO ERROR";
            transData = new Dictionary<string, string>();
            undefinedEntries = new HashSet<string>();
        }

        public void AddUndefinedEntry(string aNewEntry)
        {
            undefinedEntries.Add(aNewEntry);
        }

        public bool InitTranslationData(XmlReader aXmlReader)
        {
            // The loop below processes an element directly when reading the previous element's
            // content has already moved the reader onto it, because calling Read there would skip
            // it. The translationMap element itself is excluded, so the first pass steps inside
            // it.
            bool b_result = true;

            // continue reading the entries of the translation map (reading an entry's content may already place the reader on the next entry)
            while ((aXmlReader.NodeType == XmlNodeType.Element && aXmlReader.Name != "translationMap") || aXmlReader.Read())
            {
                // check for the begging of an element 
                if (aXmlReader.NodeType == XmlNodeType.Element)
                {
                    // get the translation information
                    if ("_KEY_VALUE_" == format)
                    {
                        // Key-value layout: the lower-cased element name is the key and its text
                        // is the value, so <Abc>out</Abc> maps abc to out.
                        if (transData.ContainsKey(aXmlReader.Name.ToLower()))
                        {
                            b_result = false;
                            lastError = "Translation entry '" + aXmlReader.Name + "' defined in translation map '" + id + "' has already been assigned";
                            break;
                        }
                        transData[aXmlReader.Name.ToLower()] = aXmlReader.ReadElementContentAsString();
                    }
                    else if ("_VALUE_KEY_" == format)
                    {
                        // Value-key layout: the element name is the value and its text lists
                        // comma-separated keys. <Out>A, b ,</Out> maps a and b to Out, and empty
                        // pieces are skipped.
                        string default_value = aXmlReader.Name;
                        string translations = aXmlReader.ReadElementContentAsString();
                        foreach (string trans in translations.Split(','))
                        {
                            string s_newTrans = trans.Trim().ToLower();
                            if (s_newTrans.Length > 0)
                            {
                                if (transData.ContainsKey(s_newTrans))
                                {
                                    b_result = false;
                                    lastError = "Translation entry '" + s_newTrans + "' defined in translation map '" + id + "' has already been assigned";
                                    break;
                                }
                                transData[s_newTrans] = default_value;
                            }
                        }
                    }
                    else
                    {
                        // An unknown format fails at the first element; a map with no entries
                        // never reaches this check and succeeds.
                        b_result = false;
                        lastError = "Invalid format '" + format + "' defined in translation map '" + id + "'";
                        break;
                    }
                }

                // check for the end of the translation map
                if ((aXmlReader.NodeType == XmlNodeType.EndElement) && (aXmlReader.Name == "translationMap"))
                {
                    // Stops on the closing translationMap tag, leaving the reader there for the
                    // caller.
                    break;
                }
            }

            if (!b_result)
            {
                // After a failed load the table is dropped, so Translate on this map throws
                // NullReferenceException.
                transData = null;
            }

            return b_result;
        }

        /// <summary>
        /// The lookup is exact, so callers pass lower-cased text to match the stored keys; null
        /// means no translation.
        /// </summary>
        public string Translate(string aSrcValue)
        {
            string s_result = null;
            if (transData.ContainsKey(aSrcValue))
            {
                s_result = transData[aSrcValue];
            }
            return s_result;
        }

        /////////////////////////////////////////////
        // cache the undefined strings to a disk file
        /////////////////////////////////////////////
        public bool FlushUndefinedEntries(string aSynopsis = "")
        {
            bool b_result = true;
            try
            {
                string s_filePath = Path.Combine(userDirectory, undefinedFileName);
                // CreateText replaces any earlier file, and a non-empty synopsis is written before
                // the labels. Errors are caught and reported through LastError.
                using (StreamWriter undefinedFile = File.CreateText(s_filePath))
                {
                    if (aSynopsis.Length > 0)
                    {
                        undefinedFile.WriteLine(aSynopsis);
                    }
                    foreach (string undefinedEntry in undefinedEntries)
                    {
                        undefinedFile.WriteLine(undefinedEntry);
                    }
                }
            }
            catch (System.Exception ex)
            {
                b_result = false;
                lastError = "EXCEPTION '" + ex.GetType() + "' MESSAGE '" + ex.Message
                    + "' thrown during TranslationMap.FlushUndefinedEntries()";
            }

            return b_result;
        }

    }
}
