/*
 * Loads delimited text files from one directory through the OLE DB text provider and removes
 * unwanted rows with a set of Filter objects. Init stores the directory, file names and SQL query
 * and checks that the files exist, and AddFilter registers filters by unique ID. Parse runs the
 * query into parsedData, passes that table through every filter, and gathers the rows the filters
 * return into filteredData. Callers then read the remaining rows through DataEntries and the
 * removed ones through FilteredEntries. Each Parse also writes two comma-separated snapshot files
 * beside the source data.
 */
using System;
using System.Data;
using System.IO;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Text;

namespace genCfg
{
    public class SourceData
    {
        private string userDirectory;
        private string lastError;
        /// <summary>
        /// Lets Parse succeed even when no rows remain after the query and filtering.
        /// </summary>
        private bool allowNoParsedData;

        private List<string> dataFileNames;
        private string sqlStatement;

        private DataTable parsedData;
        /// <summary>
        /// Rows the filters removed and chose to export; it takes parsedData's schema once Parse
        /// has run.
        /// </summary>
        private DataTable filteredData;
        private string filteredOutputFileName;

        //          <id, newFilter>
        private Dictionary<string, Filter> filterDefData;
        private int filteredOutputColIndex;

        public string LastError { get { return lastError; } }

        public int DataEntriesCount
        {
            get { return parsedData.Rows.Count; }
        }

        public int FilteredEntriesCount
        {
            get { return filteredData.Rows.Count; }
        }

        public string FilteredEntriesFileName
        {
            get { return filteredOutputFileName; }
            set { filteredOutputFileName = value; }
        }

        public bool AllowNoParsedData 
        {
            get { return allowNoParsedData; }
            set { allowNoParsedData = value; }
        }

        public int FilteredEntriesOutputColIndex 
        {
            get { return filteredOutputColIndex; }
            set { filteredOutputColIndex = value; }
        }

        public SourceData(bool aAllowNoParsedData = false)
        {
            lastError = "NO ERROR";
            parsedData = new DataTable();
            filteredData = new DataTable();
            allowNoParsedData = aAllowNoParsedData;
            filterDefData = new Dictionary<string, Filter>();
            filteredOutputFileName = "";
            filteredOutputColIndex = -1;
        }

        public bool Init(string aUserDirectory, List<string> aFileNames, string aSqlStatement)
        {
            bool b_result = false;

            userDirectory = aUserDirectory;
            // The separator is added because the directory is later placed straight into the
            // connection string as the data source.
            if (!userDirectory.EndsWith(Path.DirectorySeparatorChar))
            {
                userDirectory += Path.DirectorySeparatorChar;
            }
            dataFileNames = aFileNames;
            sqlStatement = aSqlStatement;

            // Only the existence of each file is checked here; the query does not run until Parse.
            b_result = srcFilesAreValid();

            return b_result;
        }

        public bool AddFilter(string aNewId, Filter aNewFilter)
        {
            bool b_result = true;
            // An ID that is already taken is rejected, and the earlier filter stays in place.
            if (!filterDefData.ContainsKey(aNewId))
            {
                filterDefData[aNewId] = aNewFilter;
            }
            else
            {
                lastError = "Filter id'" + aNewId + "' is already assigned.";
                b_result = false;
            }

            return b_result;
        }

        public bool Parse()
        {
            bool b_result = false;
            try
            {
                // HDR=YES takes the first line of each file as column names, and FMT=Delimited
                // reads the files as delimited text. The directory acts as the database, so the
                // SQL statement names files as its tables.
                string s_connectionString = "Provider=Microsoft.Jet.OleDb.4.0; Data Source = " +
                    userDirectory + "; Extended Properties = \"Text; HDR=YES; FMT=Delimited\"";
                using (OleDbConnection cx = new OleDbConnection(s_connectionString))
                {
                    cx.Open();

                    using (OleDbDataAdapter adapter = new OleDbDataAdapter(sqlStatement, cx))
                    {
                        // get the raw data
                        adapter.Fill(parsedData);
                        // Clone gives filteredData the query result's schema without rows. Fill
                        // commits the rows it loads, so they start Unchanged, which the filters
                        // need before they can compare or delete them.
                        filteredData = parsedData.Clone();

                        // for debugging
                        string s_fileExt = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // A timestamp down to milliseconds gives both snapshot files of one run
                        // the same suffix.
                        dumpSourceDataToFile("rawSourceData_" + s_fileExt + ".txt");

                        // now filter the data
                        DataTable tempData;
                        // Each filter deletes rows from parsedData in place and commits, so the
                        // next filter sees only the survivors. The rows a filter returns are
                        // merged into filteredData, and filters run in the dictionary's
                        // enumeration order.
                        foreach (string filter_id in filterDefData.Keys)
                        {
                            tempData = filterDefData[filter_id].Apply(parsedData);
                            if (tempData.Rows.Count > 0)
                            {
                                filteredData.Merge(tempData);
                            }
                        }
                        filteredData.AcceptChanges();

                        // for debugging
                        dumpSourceDataToFile("filteredSourceData_" + s_fileExt + ".txt");

                        // Without allowNoParsedData, a query or filter set that leaves no rows
                        // makes Parse fail with a message in LastError.
                        if ((parsedData.Rows.Count > 0) || (allowNoParsedData))
                        {
                            b_result = true;
                        }
                        else
                        {
                            lastError = "Failed to retrieve any data after Parse()";
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                b_result = false;
                // parsedData is replaced, so DataEntriesCount reads zero after a failure;
                // filteredData keeps whatever it held.
                parsedData = new DataTable();
                lastError = "EXCEPTION '" + ex.GetType() + "' MESSAGE '" + ex.Message
                    + "' thrown during SourceData.Parse()";
            }

            return b_result;
        }

        public IEnumerable<DataRow> DataEntries()
        {
            // Rows are yielded lazily by index, so the caller sees the table as it stands when
            // enumeration runs.
            for (int ii = 0; ii < parsedData.Rows.Count; ii++)
            {
                yield return parsedData.Rows[ii];
            }
        }

        public IEnumerable<DataRow> FilteredEntries()
        {
            for (int ii = 0; ii < filteredData.Rows.Count; ii++)
            {
                yield return filteredData.Rows[ii];
            }
        }

        private bool srcFilesAreValid()
        {
            // make sure the file names are valid
            bool b_result = true;
            foreach (string fileName in dataFileNames)
            {
                // The first missing file sets LastError and ends the check; an empty list passes.
                if (!File.Exists(Path.Combine(userDirectory, fileName)))
                {
                    b_result = false;
                    lastError = "File '" + fileName + "' does not exist in directory '" + userDirectory + "'";
                    break;
                }
            }
            return b_result;
        }

        // for debugging
        public void dumpSourceDataToFile(string aFileName)
        {
            // Writes parsedData only, so the second snapshot in Parse shows the rows left after
            // filtering rather than the removed ones.
            string s_filePath = Path.Combine(userDirectory, aFileName);
            try
            {
                using (StreamWriter dumpFile = File.CreateText(s_filePath))
                {
                    StringBuilder sb;
                    foreach (DataRow row in parsedData.Rows)
                    {
                        sb = new StringBuilder();
                        for (int i_column = 0; i_column < parsedData.Columns.Count; i_column++)
                        {
                            // Cells are written in their default string form, DBNull as empty
                            // text, separated by commas with no quoting and no header line; a row
                            // holding x and y becomes x,y.
                            sb.AppendFormat("{0}", row[i_column]);
                            if (i_column < (parsedData.Columns.Count - 1))
                            {
                                sb.AppendFormat("{0}", ",");
                            }
                        }

                        dumpFile.WriteLine(sb.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are only printed, so a failed snapshot never stops Parse.
                Console.Error.WriteLine("EXCEPTION '" + ex.GetType() + "' MESSAGE '" + ex.Message
                    + "' thrown during SourceData.dumpSourceDataToFile()");
            }
        }
    }
}
