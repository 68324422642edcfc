/*
 * Reads one 'config' element, chosen by id, from an XML file and turns it into translation maps, a
 * filtered source-data query and a set of delimited destination files. Init loads everything:
 * translation maps go into translationData, source files, the SQL statement and filters go into
 * srcData, and each destination file gets a DestData plus an ordered CfgField column list. Filters
 * and fields look up translation maps by id while they are parsed, so 'translationMaps' must come
 * before 'sourceData' and 'destData' in the config element. GenerateCfgFiles then writes a header
 * and one row per source row to each destination, using translations and per-field exceptions.
 * Failures mostly come back as false, with the message in LastError.
 */
namespace genCfg
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Text.RegularExpressions;
   using System.IO;
   using System.Xml;
   using System.Data;

   /// <summary>
   /// Holds all state parsed from one config element and later writes the output files from it.
   /// Most failures surface as a false return plus LastError; an unknown translation-map id passed
   /// to the public accessors throws KeyNotFoundException instead.
   /// </summary>
   public class CfgGenerator
   {
      // lastError should contain "NO ERROR" if no error occurred - failures are ok other than for a system error
      private string lastError;
      /// <summary>
      /// Only the constructor sets "NO ERROR", and later successful calls never reset it, so after
      /// any failure this keeps the most recent failure message.
      /// </summary>
      public string LastError
      {
         get { return lastError; }
      }

      // CfgId empty indicates no configuration initialiation has been done
      private string cfgId;
      /// <summary>
      /// Set by Init before the file is parsed, so it holds the requested id even when
      /// initialisation fails.
      /// </summary>
      public string CfgId
      {
         get { return cfgId; }
      }

      // User directory for input config, source and destination data files 
      private string userDirectory;
      /// <summary>
      /// Relative file names for translation data, destination output and filtered-entry output are
      /// all combined with this directory.
      /// </summary>
      public string UserDirectory
      {
         get { return userDirectory; }
      }

      /// <summary>
      /// Built with false here; initConfig switches AllowNoParsedData on when the 'sourceData'
      /// element asks for it. The three properties below just forward to it.
      /// </summary>
      private SourceData srcData;
      public int DataEntriesCount
      {
         get { return srcData.DataEntriesCount; }
      }
      public int FilteredEntriesCount
      {
         get { return srcData.FilteredEntriesCount; }
      }
      public string FilteredEntriesFileName
      {
         get { return srcData.FilteredEntriesFileName; }
      }

      /// <summary>
      /// Keyed by the 'cfgFile' id; GenerateCfgFiles and GetOutputFileNames both enumerate these
      /// keys.
      /// </summary>
      private Dictionary<string, DestData> dstCfgData;

      /// <summary>
      /// Uses the same keys as dstCfgData. The list order is the column order of every row written
      /// for that file. A cfgFile entry that fails during parsing can still leave an empty list
      /// here without a matching dstCfgData entry.
      /// </summary>
      private Dictionary<string, List<CfgField>> dstCfgFieldData;

      /// <summary>
      /// Keyed by the 'translationMap' id; a later map with the same id replaces the earlier one.
      /// </summary>
      private Dictionary<string, TranslationMap> translationData;
      public List<string> TranslationMapIds
      {
         // Builds a new list on each call, so changing it does not touch the dictionary.
         get { return new List<string>(translationData.Keys); }
      }

      public CfgGenerator()
      {
         lastError = "NO ERROR";
         cfgId = "";
         srcData = new SourceData(false);
         dstCfgData = new Dictionary<string, DestData>();
         translationData = new Dictionary<string, TranslationMap>();
         dstCfgFieldData = new Dictionary<string, List<CfgField>>();
      }

      /// <summary>
      /// userDirectory has to be stored before initConfig runs, because the parsing helpers combine
      /// file names with it. The dictionaries are not cleared, so a second call adds to or
      /// overwrites entries from the first.
      /// </summary>
      public bool Init(string aCfgID, string aCfgFileAbsPath, string aUserDirectory)
      {
         bool rslt = true;
         cfgId = aCfgID;
         userDirectory = aUserDirectory;

         rslt = initConfig(aCfgID, aCfgFileAbsPath);

         return rslt;
      }

      /// <summary>
      /// On a successful parse, any rows the filters removed are written to
      /// FilteredEntriesFileName, headed by the synopsis. A failure to write that file makes the
      /// whole call return false, with lastError set by flushFilteredData.
      /// </summary>
      public bool ParseSourceData()
      {
         bool rslt = true;

         rslt = srcData.Parse();

         if(rslt)
         {
             if(srcData.FilteredEntriesCount > 0)
             {
                string synopsis = srcData.FilteredEntriesCount + " entries have been filtered from the source data."
                   + "\nThe following entries define the data set that have not been added to the source data."
                   + "\nThese entries must be addressed in the CentraLink configuration and then the configuration must be re-exported.\n";
                rslt = flushFilteredData(synopsis);
             }
         }
         else
         {
             lastError = srcData.LastError;
         }

         return rslt;
      }

      /// <summary>
      /// rslt starts false, so with no destination files configured the result is false. Files are
      /// generated in dictionary order and the loop stops at the first failure; files already
      /// flushed stay written.
      /// </summary>
      public bool GenerateCfgFiles()
      {
         bool rslt = false;
         foreach (string key in dstCfgData.Keys)
         {
            rslt = generateConfig(key);
            if (!rslt)
            {
               break;
            }
         }
         return rslt;
      }

      /// <summary>
      /// Reports how many source values the named map could not translate. These values are
      /// collected by translateItem only when the map allows undefined entries.
      /// </summary>
      public int UnTranslatedEntriesCount(string aTransMapId)
      {
         if (!translationData.ContainsKey(aTransMapId))
         {
            throw new KeyNotFoundException("Translation ID '" + aTransMapId + "' is NOT DEFINED");
         }
         return translationData[aTransMapId].UndefinedCount;
      }
      public string UnTranslatedFileName(string aTransMapId)
      {
         if (!translationData.ContainsKey(aTransMapId))
         {
            throw new KeyNotFoundException("Translation ID '" + aTransMapId + "' is NOT DEFINED");
         }
         return translationData[aTransMapId].UndefinedFileName;
      }
      /// <summary>
      /// Writes the map's collected untranslated values to its UndefinedFileName, passing the
      /// synopsis through. The map's own error is copied into lastError when this fails.
      /// </summary>
      public bool FlushUnTranslatedToFile(string aTransMapId, string aSynopsis)
      {
         bool rslt = true;
         if (!translationData.ContainsKey(aTransMapId))
         {
            throw new KeyNotFoundException("Translation ID '" + aTransMapId + "' is NOT DEFINED");
         }
         rslt = translationData[aTransMapId].FlushUndefinedEntries(aSynopsis);
         if (!rslt)
         {
            lastError = translationData[aTransMapId].LastError;
         }
         return rslt;
      }

      /// <summary>
      /// The names come back in the same key order that GenerateCfgFiles uses.
      /// </summary>
      public List<string> GetOutputFileNames()
      {
         List<string> rtnList = new List<string>();
         foreach (string key in dstCfgData.Keys)
         {
            rtnList.Add(dstCfgData[key].OutputFileName);
         }
         return rtnList;
      }

      /// <summary>
      /// Walks the sibling 'config' elements until one has a matching id, ignoring case, and
      /// processes only that one; later matches are ignored. If no id matches, nothing is loaded
      /// and the result stays true. Each child section is handed to its parser as a ReadSubtree
      /// reader. Closing a subtree reader leaves the outer reader on that child's end tag, so the
      /// next Read continues after it. Every exception, including a missing required attribute
      /// hitting ToLower, is turned into false and a lastError message.
      /// </summary>
      private bool initConfig(string aCfgId, string aCfgFileAbsPath)
      {
         bool rslt = true;
         XmlTextReader xReader = null;

         try
         {
            // With XmlResolver set to null, external resources referenced by the document are not
            // fetched.
            using (xReader = new XmlTextReader(aCfgFileAbsPath) { XmlResolver = null })
            {
               // Place the reader on the 'config" element
               xReader.ReadToFollowing("config");

               // Make the cfg ID lower case for common evaluation ignoring case
               aCfgId = aCfgId.ToLower();

               // The first pass tests the element ReadToFollowing landed on; ReadToNextSibling
               // then moves to the next 'config' at the same depth.
               do
               {
                  // Parse the specified instance of the 'config' element
                  if (xReader.GetAttribute("id").ToLower() == aCfgId)
                  {
                     // Process all the element of the 'config' element
                     // The reader is positioned at the first child element
                     while (xReader.Read())
                     {
                        // Reaching the selected element's end tag ends processing, so sections in
                        // other config elements are never read.
                        if (xReader.NodeType == XmlNodeType.EndElement && xReader.Name == "config")
                        {
                           break;
                        }
                        else if (xReader.NodeType == XmlNodeType.Element)
                        {
                           switch (xReader.Name)
                           {
                              case "translationMaps":
                                 rslt = parseTranslationMaps(xReader.ReadSubtree());
                                 break;

                              case "sourceData":
                                 // The allowNoParsedData attribute is required here, because a
                                 // missing attribute makes ToLower throw.
                                 if (xReader.GetAttribute("allowNoParsedData").ToLower() == "true")
                                 {
                                    srcData.AllowNoParsedData = true;
                                 }
                                 rslt = initSourceData(xReader.ReadSubtree());
                                 break;

                              case "destData":
                                 rslt = initDestData(xReader.ReadSubtree());
                                 break;

                              // An unknown child element aborts the whole load through the catch
                              // below.
                              default:
                                 throw new InvalidDataException("Element '" + xReader.Name + "' not supported in 'config' element");
                           }

                           // Sections already parsed stay loaded when a later one fails.
                           if (!rslt)
                           {
                              break;
                           }
                        }
                     }
                     break;
                  }
               } while ((xReader.ReadToNextSibling("config")));
            }
         }
         catch (Exception ee)
         {
            rslt = false;
            lastError = ee.GetType() + " exception caught in CfgGenerator.initConfig().  Msg: '" + ee.Message;
         }
         return rslt;
      }

      /// <summary>
      /// For each 'translationMap', reads the id and file attributes and then loads the entries
      /// from one of two places. If dataFileName is _NULL_, the entries are read inline from this
      /// element. Otherwise they come from the 'translationMap' element with the same id inside
      /// that file. The reader passed in is a subtree and is closed at the end, which returns the
      /// outer reader to the end of 'translationMaps'.
      /// </summary>
      private bool parseTranslationMaps(XmlReader aXmlReader)
      {
         bool rslt = true;

         while (aXmlReader.ReadToFollowing("translationMap"))
         {
            XmlReader subTreeReader = null;
            TranslationMap tmpTransMap = new TranslationMap();
            tmpTransMap.Id = aXmlReader.GetAttribute("id");
            tmpTransMap.UserDirectory = userDirectory;

            tmpTransMap.DataFileName = aXmlReader.GetAttribute("dataFileName");
            tmpTransMap.UndefinedFileName = aXmlReader.GetAttribute("undefinedFileName");
            // allowUndefined is required and compared case-insensitively; any value other than
            // "true" means false.
            tmpTransMap.AllowUndefined = aXmlReader.GetAttribute("allowUndefined").ToLower() == "true";

            if (tmpTransMap.DataFileName != "_NULL_")
            {
               tmpTransMap.DataFileName = System.IO.Path.Combine(userDirectory, tmpTransMap.DataFileName);
               if (System.IO.File.Exists(tmpTransMap.DataFileName))
               {
                  // Example: dataFileName "maps.xml" becomes userDirectory\maps.xml, and
                  // GetFullPath makes it absolute. When initXMLReader combines it with
                  // userDirectory again, Path.Combine returns the absolute path unchanged.
                  subTreeReader = initXMLReader(System.IO.Path.GetFullPath(tmpTransMap.DataFileName), "translationMap", tmpTransMap.Id);
                  if (subTreeReader == null)
                  {
                     rslt = false;
                  }
               }
               else
               {
                  rslt = false;
                  lastError = "Translation definition file '" + tmpTransMap.DataFileName + "' does not exist";
               }
            }
            else
            {
               // With inline data, InitTranslationData consumes the outer reader itself, so that
               // reader is not closed below.
               subTreeReader = aXmlReader;
            }

            if (!rslt)
            {
               break;
            }

            // The format attribute comes from whichever element supplies the data: the external
            // file's element or the inline one.
            tmpTransMap.Format = subTreeReader.GetAttribute("format");

            if (!tmpTransMap.InitTranslationData(subTreeReader))
            {
               lastError = tmpTransMap.LastError;
               rslt = false;
               break;
            }
            if (subTreeReader != aXmlReader)
            {
               subTreeReader.Close();
            }
            translationData[tmpTransMap.Id] = tmpTransMap;

            // Stops once the reader has reached the end tag of the enclosing 'translationMaps'
            // element.
            if (aXmlReader.NodeType == XmlNodeType.EndElement && aXmlReader.Name == "translationMaps")
            {
               break;
            }
         }
         aXmlReader.Close();
         return rslt;
      }

      /// <summary>
      /// Opens a file and, when an element name is given, moves to the first element with that
      /// name. If an id is also given, the element's id must match exactly, with case counting. A
      /// null result means the file or element was missing, and lastError explains which. With an
      /// empty element name the reader comes back unread, before the document's first node.
      /// </summary>
      private XmlReader initXMLReader(string aFileName, string aElementName = "", string aElementId = "")
      {
         XmlReader rtnXReader = null;
         bool tagNameSpecified = false;
         string absPathFileName = System.IO.Path.Combine(userDirectory, aFileName);

         // Create the reader
         if (System.IO.File.Exists(absPathFileName))
         {
            rtnXReader = new XmlTextReader(absPathFileName) { XmlResolver = null };

            // If needed, position the reader on the element name and id (if applicable) specified
            if (aElementName.Length > 0)
            {
               while (rtnXReader.ReadToFollowing(aElementName))
               {
                  if (aElementId.Length > 0)
                  {
                     if (rtnXReader.GetAttribute("id") == aElementId)
                     {
                        tagNameSpecified = true;
                     }
                  }
                  else
                  {
                     tagNameSpecified = true;
                  }

                  if (tagNameSpecified)
                  {
                     break;
                  }
               }

               if(!tagNameSpecified)
               {
                  // Example message when id "types" is missing from a.xml: Element name
                  // 'translationMap' id 'types' does not exist in file '...a.xml'.
                  lastError = "Element name '" + aElementName
                     + (aElementId.Length > 0 ? "' id '" + aElementId : "")
                     + "' does not exist in file '" + absPathFileName + "'";
                  rtnXReader = null;
               }
            }

         }
         else
         {
            lastError = "File '" + absPathFileName + "' does not exist in directory";
         }
         return rtnXReader;
      }

      /// <summary>
      /// Collects srcFile ids in document order and the SQL text, then adds optional filters, and
      /// only after that initialises srcData with all three. The 'filters' element is optional and
      /// absence counts as success. Exceptions from Int32.Parse here are caught by initConfig,
      /// which calls this method.
      /// </summary>
      private bool initSourceData(XmlReader aXmlReader)
      {
         bool rslt = false;
         string sqlStmt = "";
         List<string> dbFileList = new List<string>();

         if (aXmlReader.ReadToFollowing("srcFiles"))
         {
            while (aXmlReader.Read())
            {
               if (aXmlReader.NodeType == XmlNodeType.Element && aXmlReader.Name == "srcFile")
               {
                  dbFileList.Add(aXmlReader.GetAttribute("id"));
               }
               if (aXmlReader.NodeType == XmlNodeType.EndElement && aXmlReader.Name == "srcFiles")
               {
                  break;
               }
            }
         }

         if (aXmlReader.ReadToFollowing("sqlStatement"))
         {
            sqlStmt = aXmlReader.ReadElementContentAsString();
            // Runs of newlines, carriage returns and tabs become a single space. Example: "SELECT
            // *\r\n\tFROM t" becomes "SELECT * FROM t".
            sqlStmt = Regex.Replace(sqlStmt, "[\n\r\t]+", " ").Trim();
         }

         // reading the statement's content may already place the reader on the 'filters' element
         if ((aXmlReader.NodeType == XmlNodeType.Element && aXmlReader.Name == "filters") || aXmlReader.ReadToFollowing("filters"))
         {
            srcData.FilteredEntriesFileName = aXmlReader.GetAttribute("outputFileName");
            srcData.FilteredEntriesOutputColIndex = Int32.Parse(aXmlReader.GetAttribute("outputColumnIndex"));
            rslt = initFilters(aXmlReader);
         }
         else
         {
            rslt = true;
         }

         if (rslt)
         {
            rslt = srcData.Init(userDirectory, dbFileList, sqlStmt);
            if (!rslt)
            {
               lastError = srcData.LastError;
            }
         }

         return rslt;
      }

      /// <summary>
      /// Each supported child element creates one filter, which parses its own subtree and is then
      /// registered with srcData under its id, in document order. The first unsupported element or
      /// failing filter stops the loop. Filters built earlier in the loop remain added.
      /// </summary>
      private bool initFilters(XmlReader aXmlReader)
      {
         /* Assumption: Reader is positioned at the 'filters' element.  bool rtn is expected to be true. */
         bool rslt = true;
         string filterId = "";

         while (aXmlReader.Read())
         {
            Filter newFilter = null;

            if (aXmlReader.NodeType == XmlNodeType.Element)
            {
               if (aXmlReader.Name == "basicDuplicates")
               {
                  newFilter = new BasicDups();
               }
               else if (aXmlReader.Name == "translatedCompOps")
               {
                  newFilter = new TransComparisonOps();
                  // A translatedCompOps filter names the translation map it needs;
                  // initFilterPropData resolves that name below.
                  newFilter.PropDataId = aXmlReader.GetAttribute("translationId");
               }
               else
               {
                  rslt = false;
                  lastError = "Unsupported filter '" + aXmlReader.Name + "' defined in config file '" + cfgId + "'";
                  break;
               }
               filterId = aXmlReader.GetAttribute("id");
               // preserveInitialEntry and exportFilteredEntry are both required attributes; each
               // is switched on only by a case-insensitive "true".
               if (aXmlReader.GetAttribute("preserveInitialEntry").ToLower() == "true")
               {
                  newFilter.PreserveInitialEntry = true;
               }
               if (aXmlReader.GetAttribute("exportFilteredEntry").ToLower() == "true")
               {
                  newFilter.ExportFilteredEntry = true;
               }
               if (!newFilter.Init(aXmlReader.ReadSubtree()))
               {
                  lastError = newFilter.LastError;
                  rslt = false;
                  break;
               }
               rslt = initFilterPropData(ref newFilter);
               if (!rslt)
               {
                  break;
               }
               srcData.AddFilter(filterId, newFilter);
            }
         }

         return rslt;
      }

      /// <summary>
      /// Gives a filter the shared object it asks for. A null PropDataType means the filter needs
      /// nothing. Only TranslationMap is supported, and it is looked up in maps parsed so far, so
      /// the map must appear earlier in the config. The filter gets the same map instance held in
      /// translationData.
      /// </summary>
      private bool initFilterPropData(ref Filter aFilter)
      {
         bool rslt = true;

         Type objType = aFilter.PropDataType;
         if (objType != null)
         {
            if (objType == typeof(TranslationMap))
            {
               string transMapId = aFilter.PropDataId;
               if (translationData.ContainsKey(transMapId))
               {
                  aFilter.SetPropData(translationData[transMapId]);
               }
               else
               {
                  rslt = false;
                  lastError = "Translation map '" + transMapId + "' is not defined";
               }
            }
            else
            {
               rslt = false;
               lastError = "Object type '" + objType.ToString() + "' is not supported";
            }
         }

         return rslt;
      }

      /// <summary>
      /// Each 'cfgFile' creates one DestData and an ordered field list under its id. An unknown
      /// separator token or a failing field list stops the loop and returns false. A cfgFile
      /// without a 'fields' element still gets a DestData, with an empty column list.
      /// </summary>
      private bool initDestData(XmlReader aXmlReader)
      {
         bool rslt = true;

         while (aXmlReader.ReadToFollowing("cfgFile"))
         {
            DestData newDstCfgData = new DestData();
            string destCfgId = aXmlReader.GetAttribute("id");
            string destCfgFileName = aXmlReader.GetAttribute("fileName");
            char? tmpFieldSeperator = fieldSeperatorToValue(aXmlReader.GetAttribute("fieldSeperator"));

            // The field list is registered before the separator check, so a failing entry still
            // leaves an empty list under its id.
            dstCfgFieldData[destCfgId] = new List<CfgField>();

            if (tmpFieldSeperator == null)
            {
               rslt = false;
               break;
            }

            if (aXmlReader.ReadToFollowing("fields"))
            {
               rslt = parseHeaderFields(destCfgId, aXmlReader.ReadSubtree());
               if (!rslt)
               {
                  break;
               }
            }

            newDstCfgData.Init(userDirectory, destCfgFileName, tmpFieldSeperator);
            dstCfgData[destCfgId] = newDstCfgData;
         }
         aXmlReader.Close();

         return rslt;
      }

      /// <summary>
      /// Turns a separator token into the actual character written between fields. Unknown or
      /// missing tokens return null and set lastError. Unlike CfgKeyWordToStrValue, _TAB_ gives a
      /// real tab character here.
      /// </summary>
      private char? fieldSeperatorToValue(string aFieldSepId)
      {
         switch (aFieldSepId)
         {
            case "_TAB_":
               return '\t';

            case "_SEMICOLON_":
               return ';';

            case "_COMMA_":
               return ',';

            case "_WHITESPACE_":
               return ' ';

            default:
               lastError = "Invalid field seperator '" + aFieldSepId + "' parsed";
               return null;
         }
      }

      /// <summary>
      /// Adds one CfgField per 'field' element, in document order, which sets the output column
      /// order. The _NULL_ sentinel means no translation, and it is checked before anything is
      /// looked up. A named translation must already be in translationData, or parsing stops with
      /// false. srcDataColumnIdx stays a string until addRowEntries parses it.
      /// </summary>
      private bool parseHeaderFields(string aCfgId, XmlReader aXmlReader)
      {
         bool rslt = true;

         while (aXmlReader.ReadToFollowing("field"))
         {
            CfgField tmpField = new CfgField();
            tmpField.Id = aXmlReader.GetAttribute("id");
            tmpField.SrcDataColumnIdx = aXmlReader.GetAttribute("srcDataColumnIdx");
            tmpField.TranslationId = aXmlReader.GetAttribute("translationId");
            tmpField.DefaultValue = aXmlReader.GetAttribute("defaultValue");

            if (tmpField.DefaultValue == "_EMPTY_")
            {
               tmpField.DefaultValue = "";
            }

            if (tmpField.TranslationId != "_NULL_")
            {
               if (!translationData.ContainsKey(tmpField.TranslationId))
               {
                  rslt = false;
                  lastError = "Translation ID '" + tmpField.TranslationId + "' is not defined in the '" + aCfgId + "' configuration";
                  break;
               }
            }

            // ReadToDescendant only searches inside the current 'field' element, so exceptions
            // from a following field are not picked up.
            if (aXmlReader.ReadToDescendant("exceptions"))
            {
               tmpField.AddExceptions(parseExceptions(aXmlReader.ReadSubtree()));
            }

            dstCfgFieldData[aCfgId].Add(tmpField);
         }
         aXmlReader.Close();

         return rslt;
      }

      /// <summary>
      /// Builds the exception list for one field. The value attribute is swapped for its keyword
      /// text when it names a keyword. For example, "_EMPTY_" becomes "", "_TAB_" becomes the two
      /// characters \t, and "_NULL_" becomes null. Other text is kept as written. CfgException is a
      /// value type, so each filled-in value is added to the list as its own copy.
      /// </summary>
      private List<CfgException> parseExceptions(XmlReader aXmlReader)
      {
         List<CfgException> rtnList = new List<CfgException>();

         while (aXmlReader.ReadToFollowing("exception"))
         {
            CfgException tmpException;
            string sourceValue = aXmlReader.GetAttribute("value");
            CfgUtils.CfgKeyWords keyWord = CfgUtils.StrNameToCfgKeyWord(sourceValue);

            tmpException.Id = aXmlReader.GetAttribute("id");
            tmpException.OperatorToken = aXmlReader.GetAttribute("operator");
            tmpException.Result = aXmlReader.GetAttribute("result");
            if (keyWord == CfgUtils.CfgKeyWords.__UNDEFINED__)
            {
               tmpException.Value = sourceValue;
            }
            else
            {
               tmpException.Value = CfgUtils.CfgKeyWordToStrValue(keyWord);
            }

            rtnList.Add(tmpException);
         }
         aXmlReader.Close();

         return rtnList;
      }

      /// <summary>
      /// Order matters: the header row is added first, then the data rows, and only then does Flush
      /// write the file. Any exception thrown while building rows, such as a bad column index,
      /// becomes false with lastError.
      /// </summary>
      private bool generateConfig(string aCfgId)
      {
         bool rslt = true;

         try
         {
            rslt = addColumnNames(aCfgId);

            if (rslt)
            {
               rslt = addRowEntries(aCfgId);
               if (rslt)
               {
                  rslt = dstCfgData[aCfgId].Flush();
                  if (!rslt)
                  {
                     lastError = dstCfgData[aCfgId].LastError;
                  }
               }
            }
         }
         catch (Exception ee)
         {
            rslt = false;
            lastError = ee.GetType() + " exception caught in CfgGenerator.generateCfg().  Msg: '" + ee.Message;
         }

         return rslt;
      }

      /// <summary>
      /// The header row is the field ids in column order; this step cannot fail.
      /// </summary>
      private bool addColumnNames(string aCfgId)
      {
         bool rslt = true;
         string[] tmpRow = dstCfgFieldData[aCfgId].Select(itCfg => itCfg.Id).ToArray();

         dstCfgData[aCfgId].Add(tmpRow);

         return rslt;
      }

      /// <summary>
      /// Builds one output row per source row, one value for each field. A field whose column is
      /// _NULL_ takes its default value. Otherwise the raw column value is translated first, and
      /// then the field's exceptions run on the translated text. An empty translation or a
      /// _SKIP_ENTRY_ exception drops the whole row. A translation error stops everything and
      /// returns false. Example: fields name(col 2) and kind(col 0, map "types" with "a" mapped to
      /// "Alpha"), row ["A","x","Bob"], gives ["Bob","Alpha"].
      /// </summary>
      private bool addRowEntries(string aCfgId)
      {
         bool rslt = true;
         bool rowFiltered = false;
         List<CfgField> tmpSrcData = dstCfgFieldData[aCfgId];
         string[] rowOutput;

         foreach (DataRow rowItem in srcData.DataEntries())
         {
            rowOutput = new string[tmpSrcData.Count];
            for (int ii = 0; ii < rowOutput.Length; ii++)
            {
               if(tmpSrcData[ii].SrcDataColumnIdx == "_NULL_")
               {
                  rowOutput[ii] = tmpSrcData[ii].DefaultValue;
               }
               else
               {
                  string translationId = tmpSrcData[ii].TranslationId;
                  string translatedItem = "";
                  int tmpColIdx = Int32.Parse(tmpSrcData[ii].SrcDataColumnIdx);
                  rowOutput[ii] = rowItem.ItemArray[tmpColIdx].ToString();

                  if (translationId != "_NULL_")
                  {
                     rslt = translateItem(translationId, rowOutput[ii], out translatedItem);
                     if (!rslt)
                     {
                        break;
                     }

                     // Any empty translation drops the row, including one the map defines as empty
                     // and an undefined value that was allowed.
                     if(translatedItem.Length > 0)
                     {
                        rowOutput[ii] = translatedItem;
                     }
                     else
                     {
                        rowFiltered = true;
                        break;
                     }
                  }

                  if (tmpSrcData[ii].ExceptionCount > 0)
                  {
                     // The raw row is passed too, so an exception result written as "@n" can copy
                     // source column n.
                     string exceptionItem = processExceptions(rowOutput[ii], tmpSrcData[ii], rowItem.ItemArray, aCfgId);
                     if (exceptionItem == null)
                     {
                        rowFiltered = true;
                        break;
                     }

                     rowOutput[ii] = exceptionItem;
                  }
               }
            }

            if (!rslt)
            {
               break;
            }

            if (!rowFiltered)
            {
               rslt = dstCfgData[aCfgId].Add(rowOutput);
            }
            else
            {
               // rowFiltered must be reset, or every later row would be dropped as well.
               rowFiltered = false;
            }
         }

         return rslt;
      }

      /// <summary>
      /// Looks up the lower-cased source value, so map keys must be lower case to match. A null
      /// from Translate means the value is undefined. If the map allows undefined values, the
      /// result is true with an empty output, and the original-case value is recorded for the
      /// untranslated report. Otherwise the result is false and lastError is set.
      /// </summary>
      private bool translateItem(string aTranslationId, string aSourceItem, out string aDestItem)
      {
         bool rslt = false;
         aDestItem = "";

         if (translationData.ContainsKey(aTranslationId))
         {
            TranslationMap translData = translationData[aTranslationId];
            aDestItem = translData.Translate(aSourceItem.ToLower());
            if (aDestItem != null)
            {
               rslt = true;
            }
            else
            {
               if (translData.AllowUndefined)
               {
                  rslt = true;
                  aDestItem = "";
                  translData.AddUndefinedEntry(aSourceItem);
               }
               else
               {
                  lastError = "Translation ID '" + aTranslationId + "' DOES NOT DEFINE '" + aSourceItem + "'";
               }
            }
         }
         else
         {
            lastError = "Translation ID '" + aTranslationId + "' is NOT DEFINED";
         }

         return rslt;
      }

      private string processExceptions(string aOldValue, CfgField aFieldData, object[] aRowData, string aCfgId)
      {
         string tmpResult = aOldValue;
         string exceptionResult;
         int operandIdx;

         foreach (CfgException tmpException in aFieldData.Exceptions())
         {
            exceptionResult = tmpException.Result;
            operandIdx = -1;

            // Parse out the right operand if an index is specified
            if (exceptionResult.StartsWith("@"))
            {
               // Example: result "@3" becomes row column 3 as text.
               operandIdx = Int32.Parse(exceptionResult.Substring(1));
               exceptionResult = aRowData[operandIdx].ToString();
            }

            switch (tmpException.OperatorToken)
            {
               case "_EQUALS_":
                  if (aOldValue == tmpException.Value)
                  {
                     if (exceptionResult == "_SKIP_ENTRY_")
                     {
                        tmpResult = null;
                     }
                     else
                     {
                        if (exceptionResult == "_EMPTY_")
                        {
                           tmpResult = CfgUtils.CfgKeyWordToStrValue(CfgUtils.CfgKeyWords._EMPTY_);
                        }
                        else
                        {
                           tmpResult = exceptionResult;
                        }
                     }
                  }
                  break;

               case "_NOT_EQUALS_":
                  if (aOldValue != tmpException.Value)
                  {
                     if (exceptionResult == "_SKIP_ENTRY_")
                     {
                        tmpResult = null;
                     }
                     else
                     {
                        if (exceptionResult == "_EMPTY_")
                        {
                           tmpResult = CfgUtils.CfgKeyWordToStrValue(CfgUtils.CfgKeyWords._EMPTY_);
                        }
                        else
                        {
                           tmpResult = exceptionResult;
                        }
                     }
                  }
                  break;

               case "_SUBSTRING_":
                  // Value "2,5" applied to "ABCDEFG" gives Substring(2, 3), which is "CDE". Both
                  // numbers are required, and the range must lie inside the value or Substring
                  // throws.
                  string[] rangeValues = tmpException.Value.Split(',');
                  int startCharIdx = Int32.Parse(rangeValues[0]);
                  int endCharIdx = Int32.Parse(rangeValues[1]);
                  tmpResult = aOldValue.Substring(startCharIdx, endCharIdx - startCharIdx);
                  break;

               // Checks the destination data built so far, meaning the header and rows already
               // added in this run, for a literal value or for a pattern written between slashes.
               case "_DATA_SET_CONTAINS_":
                  string regExStr = null;
                  bool itemExists = false;

                  // Need to replace all multi-regExOp's and literal indexes in the tmpException.Value string
                  if (Regex.IsMatch(tmpException.Value, @"^\/.+\/$"))
                  {
                     regExStr = strToRegExPattern(tmpException.Value, aCfgId, aRowData);
                     if (dstCfgData[aCfgId].Exists(new Regex(regExStr)))
                     {
                        itemExists = true;
                     }
                  }
                  else
                  {
                     if (dstCfgData[aCfgId].Exists(tmpException.Value))
                     {
                        itemExists = true;
                     }
                  }

                  if (itemExists)
                  {
                     if (exceptionResult == "_SKIP_ENTRY_")
                     {
                        tmpResult = null;
                     }
                     else
                     {
                        tmpResult = exceptionResult;
                     }
                  }
                  break;

               default:
                  // The exception is not caught here; generateConfig turns it into a false result.
                  throw new InvalidDataException("Exception operator '" + tmpException.OperatorToken + "' defined for '" + aFieldData.Id + "'");
            }

            if (tmpResult == null)
            {
               break;
            }
         }

         return tmpResult;
      }

      private string strToRegExPattern(string aRgxStr, string aCfgId, object[] aRowData)
      {
         string regExStr = "";
         if (Regex.IsMatch(aRgxStr, @"^\/.+\/$"))
         {
            regExStr = aRgxStr.Substring(1, aRgxStr.Length - 2);

            // Replace all indexes
            int operandIdx;
            string operandId, operand;
            foreach (Match indexItem in Regex.Matches(aRgxStr, @"@(\d+)"))
            {
               operandIdx = Int32.Parse(indexItem.Groups[1].ToString());
               operandId = dstCfgFieldData[aCfgId][operandIdx].TranslationId;
               operand = "";
               if (operandId != "_NULL_")
               {
                  // The success flag is ignored here; a failed translation leaves operand as "".
                  translateItem(operandId, aRowData[operandIdx].ToString(), out operand);
               }
               else
               {
                  operand = aRowData[operandIdx].ToString();
               }
               // The lookahead stops @1 from matching the start of @12. Regex.Escape keeps dots
               // and other regex characters in the data literal, and the MatchEvaluator stops "$"
               // in the data from being read as a substitution.
               regExStr = Regex.Replace(regExStr, indexItem.Value + @"(?!\d)", itMatch => Regex.Escape(operand));
            }

            foreach (Match tokenItem in Regex.Matches(aRgxStr, @"_[\w_]+_"))
            {
               foreach (CfgUtils.CfgKeyWords keyword in Enum.GetValues(typeof(CfgUtils.CfgKeyWords)))
               {
                  if (tokenItem.Value == keyword.ToString())
                  {
                     // Keywords that map to null, such as _NULL_ and _LAST_, remove the token,
                     // because String.Replace with a null new value deletes every occurrence.
                     regExStr = regExStr.Replace(tokenItem.Value, CfgUtils.CfgKeyWordToStrValue(keyword));
                     break;
                  }
               }
            }
         }

         return regExStr;
      }

      /// <summary>
      /// Collects the configured output column of every filtered row into a SortedSet, so
      /// duplicates collapse and the values come out sorted. Example: "b","a","b" is written as
      /// "a","b". The file is created fresh, replacing any earlier copy, and the synopsis is
      /// written first when it is not empty.
      /// </summary>
      public bool flushFilteredData(string aSynopsis = "")
      {
         bool rtn = true;
         SortedSet<string> outputData = new SortedSet<string>();

         try
         {
            foreach (DataRow rowItem in srcData.FilteredEntries())
            {
               outputData.Add(rowItem[srcData.FilteredEntriesOutputColIndex].ToString());
            }

            using (StreamWriter sw = File.CreateText(System.IO.Path.Combine(userDirectory, srcData.FilteredEntriesFileName)))
            {
               if (aSynopsis.Length > 0)
               {
                  sw.WriteLine(aSynopsis);
               }
               foreach (string item in outputData)
               {
                  sw.WriteLine(item);
               }
            }
         }
         catch (Exception ee)
         {
            rtn = false;
            lastError = "EXCEPTION '" + ee.GetType() + "' MESSAGE '" + ee.Message + "' thrown during SourceData.FlushDuplicates()";
         }

         return rtn;
      }
   } // End Class CfgGenerator

   /* Utility Class */
   public static class CfgUtils
   {
      /// <summary>
      /// __UNDEFINED__ is set to -1 and is what StrNameToCfgKeyWord returns for unknown names.
      /// </summary>
      public enum CfgKeyWords
      {
         _NULL_, _EMPTY_,
         _TAB_, _SEMICOLON_, _COMMA_, _WHITESPACE_,
         _KEY_VALUE_, _VALUE_KEY_,
         _EQUALS_, _NOT_EQUALS_, _SUBSTRING_, _DATA_SET_CONTAINS_,
         _SKIP_ENTRY_,
         _LAST_,
         __UNDEFINED__ = -1
      };
      /// <summary>
      /// Maps a keyword to the text it stands for. Several keywords map to their own name, so
      /// tokens such as _SKIP_ENTRY_ and _SUBSTRING_ pass through unchanged. _NULL_, _LAST_ and
      /// __UNDEFINED__ give null.
      /// </summary>
      public static string CfgKeyWordToStrValue(CfgKeyWords aCfgKeyWord)
      {
         string rtnStr = null;
         switch (aCfgKeyWord)
         {
            case CfgKeyWords._NULL_:
               rtnStr = null;
               break;
            case CfgKeyWords._EMPTY_:
               rtnStr = "";
               break;
            case CfgKeyWords._TAB_:
               // Gives a backslash and t rather than a tab; strToRegExPattern inserts this text
               // into a regex, where \t matches a tab.
               rtnStr = "\\t";
               break;
            case CfgKeyWords._SEMICOLON_:
               rtnStr = ";";
               break;
            case CfgKeyWords._COMMA_:
               rtnStr = ",";
               break;
            case CfgKeyWords._WHITESPACE_:
               rtnStr = " ";
               break;
            case CfgKeyWords._KEY_VALUE_:
               rtnStr = CfgKeyWords._KEY_VALUE_.ToString();
               break;
            case CfgKeyWords._VALUE_KEY_:
               rtnStr = CfgKeyWords._VALUE_KEY_.ToString();
               break;
            case CfgKeyWords._EQUALS_:
               rtnStr = "==";
               break;
            case CfgKeyWords._NOT_EQUALS_:
               rtnStr = "!=";
               break;
            case CfgKeyWords._SUBSTRING_:
               rtnStr = CfgKeyWords._SUBSTRING_.ToString();
               break;
            case CfgKeyWords._DATA_SET_CONTAINS_:
               rtnStr = CfgKeyWords._DATA_SET_CONTAINS_.ToString();
               break;
            case CfgKeyWords._SKIP_ENTRY_:
               rtnStr = CfgKeyWords._SKIP_ENTRY_.ToString();
               break;
            default:
               rtnStr = null;
               break;
         }
         return rtnStr;
      }
      /// <summary>
      /// Matches exactly, with case counting. _LAST_ and every unknown name give __UNDEFINED__.
      /// </summary>
      public static CfgKeyWords StrNameToCfgKeyWord(string aName)
      {
         CfgKeyWords rtnKeyWord = CfgKeyWords.__UNDEFINED__;
         switch (aName)
         {
            case "_NULL_":
               rtnKeyWord = CfgKeyWords._NULL_;
               break;
            case "_EMPTY_":
               rtnKeyWord = CfgKeyWords._EMPTY_;
               break;
            case "_TAB_":
               rtnKeyWord = CfgKeyWords._TAB_;
               break;
            case "_SEMICOLON_":
               rtnKeyWord = CfgKeyWords._SEMICOLON_;
               break;
            case "_COMMA_":
               rtnKeyWord = CfgKeyWords._COMMA_;
               break;
            case "_WHITESPACE_":
               rtnKeyWord = CfgKeyWords._WHITESPACE_;
               break;
            case "_KEY_VALUE_":
               rtnKeyWord = CfgKeyWords._KEY_VALUE_;
               break;
            case "_VALUE_KEY_":
               rtnKeyWord = CfgKeyWords._VALUE_KEY_;
               break;
            case "_EQUALS_":
               rtnKeyWord = CfgKeyWords._EQUALS_;
               break;
            case "_NOT_EQUALS_":
               rtnKeyWord = CfgKeyWords._NOT_EQUALS_;
               break;
            case "_SUBSTRING_":
               rtnKeyWord = CfgKeyWords._SUBSTRING_;
               break;
            case "_DATA_SET_CONTAINS_":
               rtnKeyWord = CfgKeyWords._DATA_SET_CONTAINS_;
               break;
            case "_SKIP_ENTRY_":
               rtnKeyWord = CfgKeyWords._SKIP_ENTRY_;
               break;
         }
         return rtnKeyWord;
      }
   } // End CfgUtils

   /// <summary>
   /// One output column: its header id, source column index or _NULL_, translation id or _NULL_,
   /// default value, and ordered exceptions. The constructor starts every field at "", but
   /// parseHeaderFields overwrites them with attribute values, which are null when an attribute is
   /// missing.
   /// </summary>
   public class CfgField
   {
      private string id;
      public string Id
      {
         set { id = value; }
         get { return id; }
      }

      private string srcDataColumnIdx;
      public string SrcDataColumnIdx
      {
         set { srcDataColumnIdx = value; }
         get { return srcDataColumnIdx; }
      }

      private string translationId;
      public string TranslationId
      {
         set { translationId = value; }
         get { return translationId; }
      }

      private string defaultValue;
      public string DefaultValue
      {
         set { defaultValue = value; }
         get { return defaultValue; }
      }

      private List<CfgException> exceptionList;
      public int ExceptionCount
      {
         get { return exceptionList.Count; }
      }

      public CfgField()
      {
         id = "";
         srcDataColumnIdx = "";
         translationId = "";
         defaultValue = "";
         exceptionList = new List<CfgException>();
      }

      public void AddException(CfgException aNewException)
      {
         exceptionList.Add(aNewException);
      }

      public void AddExceptions(List<CfgException> aNewExceptionList)
      {
         exceptionList.AddRange(aNewExceptionList);
      }
      /// <summary>
      /// Yields exceptions in insertion order; processExceptions depends on this, because later
      /// matching exceptions override earlier ones.
      /// </summary>
      public IEnumerable<CfgException> Exceptions()
      {
         for (int ii = 0; ii < exceptionList.Count; ii++)
         {
            yield return exceptionList[ii];
         }
      }
   }
}
