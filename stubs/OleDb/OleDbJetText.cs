// STAND-IN for System.Data.OleDb with the Microsoft Jet OLE DB text driver
// ("Provider=Microsoft.Jet.OleDb.4.0; ... Extended Properties = "Text; HDR=YES; FMT=Delimited""),
// which exists on Windows only.  Only the members that SourceData calls are here.
// Each comma-separated file of the connection's Data Source folder that the SQL statement names
// is loaded into an in-memory SQLite table of the file's name (so Jet's [tests.csv] runs unchanged),
// its header row giving the column names and an empty field being NULL as in Jet.
// The SQL statement then runs in SQLite (Microsoft.Data.Sqlite) and its rows fill the DataTable.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic.FileIO;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal string dataSource;
        internal SqliteConnection sqliteConnection;

        public OleDbConnection(string aConnectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = aConnectionString;
            dataSource = builder["Data Source"].ToString();
            sqliteConnection = new SqliteConnection("Data Source=:memory:");
        }

        public void Open()
        {
            sqliteConnection.Open();
        }

        public void Dispose()
        {
            sqliteConnection.Dispose();
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        private string sqlStatement;
        private OleDbConnection connection;

        public OleDbDataAdapter(string aSqlStatement, OleDbConnection aConnection)
        {
            sqlStatement = aSqlStatement;
            connection = aConnection;
        }

        public void Fill(DataTable aDataTable)
        {
            // load the text files named in the statement
            foreach (string filePath in Directory.GetFiles(connection.dataSource))
            {
                if (sqlStatement.IndexOf(Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    loadTextFile(filePath);
                }
            }

            using (SqliteCommand command = new SqliteCommand(sqlStatement, connection.sqliteConnection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                // the rows are loaded as Unchanged
                aDataTable.Load(reader);
            }
        }

        public void Dispose()
        {
        }

        private void loadTextFile(string aFilePath)
        {
            using (TextFieldParser parser = new TextFieldParser(aFilePath))
            using (SqliteCommand command = connection.sqliteConnection.CreateCommand())
            {
                parser.SetDelimiters(",");

                // HDR=YES: the header row gives the column names
                string[] columnNames = parser.ReadFields();
                List<string> columnDefs = new List<string>();
                List<string> paramNames = new List<string>();
                for (int ii = 0; ii < columnNames.Length; ii++)
                {
                    columnDefs.Add(quoteName(columnNames[ii].Trim()));
                    paramNames.Add("$p" + ii);
                }
                string s_tableName = quoteName(Path.GetFileName(aFilePath));

                command.CommandText = "CREATE TABLE " + s_tableName + " (" + String.Join(", ", columnDefs) + ")";
                command.ExecuteNonQuery();

                command.CommandText = "INSERT INTO " + s_tableName + " VALUES (" + String.Join(", ", paramNames) + ")";
                while (!parser.EndOfData)
                {
                    string[] fields = parser.ReadFields();
                    command.Parameters.Clear();
                    for (int ii = 0; ii < paramNames.Count; ii++)
                    {
                        // an empty or missing field is NULL
                        bool b_hasValue = (ii < fields.Length) && (fields[ii].Length > 0);
                        command.Parameters.AddWithValue(paramNames[ii], b_hasValue ? (object)fields[ii] : DBNull.Value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        private static string quoteName(string aName)
        {
            return "\"" + aName.Replace("\"", "\"\"") + "\"";
        }
    }
}
