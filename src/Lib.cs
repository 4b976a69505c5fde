/*
 * Wraps database access, HTTP posting, gzip compression and file logging for the program. Connect
 * sets the shared connection's string from the SyncSettings server values and opens the
 * connection; later members reopen it with that string. Most database members open the connection
 * only when it is closed and close it on every exit, but the transactional ExecuteQuery leaves
 * that to the caller and ExecuteDataReader leaves it to its reader. PostRequest records the HTTP
 * status in SyncSettings.mStatusCode, while CheckStatusErr judges SyncSettings.mStrResponse, which
 * no member here sets.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLix
{
    // Every member works on the one shared SyncSettings.Connection.
    public class Lib : ILib
    {
        /// <summary>
        /// Any failure is logged and gives false rather than throwing, including a call while the
        /// connection is already open, because changing its string or opening it again then throws.
        /// </summary>
        public bool Connect()
        {
            try
            {
                SyncSettings.mConnString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}",
                    SyncSettings.gServerName, SyncSettings.gDBaseName, SyncSettings.gServerUserID, SyncSettings.gServerUserPWD);
                SyncSettings.Connection.ConnectionString = SyncSettings.mConnString;
                SyncSettings.Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                WriteErroLog(ex);
                return false;
            }
        }

        private SqlCommand OpenCommand(string query, CommandType commandType)
        {
            if (SyncSettings.Connection.State == ConnectionState.Closed)
                SyncSettings.Connection.Open();
            return new SqlCommand(query, SyncSettings.Connection) { CommandType = commandType };
        }

        public void ExecuteQuery(string query, CommandType commandType)
        {
            try
            {
                using (SqlCommand command = OpenCommand(query, commandType))
                    command.ExecuteNonQuery();
            }
            finally
            {
                // An exception from the command still propagates, but the shared connection is
                // closed either way, even if it was open before this call.
                SyncSettings.Connection.Close();
            }
        }

        // Runs inside the caller's transaction and leaves the connection open.
        public void ExecuteQuery(string query, ref SqlTransaction transaction, long timeOut)
        {
            // Neither opens nor closes the connection, which the transaction holds until the
            // caller commits or rolls back; timeOut is in seconds.
            using (SqlCommand command = new SqlCommand(query, SyncSettings.Connection, transaction) { CommandTimeout = (int)timeOut })
                command.ExecuteNonQuery();
        }

        // The first column of the first row, 0 when there is none.
        public int RecordCount(string query)
        {
            try
            {
                using (SqlCommand command = OpenCommand(query, CommandType.Text))
                {
                    object value = command.ExecuteScalar();
                    // NULL counts as 0, like no row. A count of 42 gives 42, while a non-numeric
                    // value or one beyond int range makes Convert.ToInt32 throw.
                    return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
                }
            }
            finally
            {
                SyncSettings.Connection.Close();
            }
        }

        // Closing the reader closes the connection.
        public SqlDataReader ExecuteDataReader(string query, CommandType commandType)
        {
            // Disposing the command here does not close the reader; the caller must dispose the
            // reader, or the shared connection stays open.
            using (SqlCommand command = OpenCommand(query, commandType))
                return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public DataTable ExecuteDataTable(string query, CommandType commandType)
        {
            DataTable table = new DataTable();
            using (SqlDataReader reader = ExecuteDataReader(query, commandType))
                table.Load(reader);
            return table;
        }

        public void DropTable(string tableName)
        {
            ExecuteQuery("DROP TABLE IF EXISTS " + tableName, CommandType.Text);
        }

        // Copies the rows into the table, mapping just the columns that layoutQuery returns.
        public void SqlBulkInsert(DataTable rows, string tableName, string layoutQuery)
        {
            // Only the columns of this result are used, so a layout query that returns no rows
            // still gives the mapping. The call also leaves the connection closed, which is why it
            // is opened below.
            DataTable layout = ExecuteDataTable(layoutQuery, CommandType.Text);
            try
            {
                SyncSettings.Connection.Open();
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(SyncSettings.Connection))
                {
                    bulkCopy.DestinationTableName = tableName;
                    // Each mapping names the same column in rows and in the table. A layout column
                    // missing from rows makes WriteToServer throw, and columns of rows outside the
                    // layout are not copied.
                    foreach (DataColumn column in layout.Columns)
                        bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                    bulkCopy.WriteToServer(rows);
                }
            }
            finally
            {
                SyncSettings.Connection.Close();
            }
        }

        // Gzip, then Base64.
        public string CompressString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (MemoryStream output = new MemoryStream())
            {
                // The inner using must end before ToArray, because disposing the GZipStream writes
                // the final block and trailer; it also closes output, which ToArray still allows.
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(bytes, 0, bytes.Length);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        // Posts the data and the table name as JSON, sets SyncSettings.mStatusCode and returns
        // the body, also of a failed request.
        public string PostRequest(string url, string data, string tableName)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { TableName = tableName, Data = data }));
            try
            {
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                return ReadResponse((HttpWebResponse)request.GetResponse());
            }
            catch (WebException ex)
            {
                // Without a response, as when the host cannot be reached, the status becomes 0 and
                // the exception message is returned in place of a body. An HTTP error such as 404
                // does carry a response, which is read like a success.
                if (ex.Response == null)
                {
                    SyncSettings.mStatusCode = 0;
                    return ex.Message;
                }
                return ReadResponse((HttpWebResponse)ex.Response);
            }
        }

        private string ReadResponse(HttpWebResponse response)
        {
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                SyncSettings.mStatusCode = (int)response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        // True when the last reply is not a JSON object whose Result is a list of rows.
        public bool CheckStatusErr()
        {
            try
            {
                // {"Result":[...]} gives false. A missing or non-array Result gives true, and so
                // does text that is not a JSON object, since JObject.Parse then throws a
                // JsonReaderException.
                return !(JObject.Parse(SyncSettings.mStrResponse)["Result"] is JArray);
            }
            catch (JsonException)
            {
                return true;
            }
        }

        public void WriteErroLog(string message, string detail)
        {
            CreateErroLog(DateTime.Now.ToString() + " " + message + " " + detail + Environment.NewLine, "ErrLog.txt");
        }

        public void WriteErroLog(Exception ex)
        {
            WriteErroLog(ex.ToString(), "");
        }

        public void CreateErroLog(string text, string fileName)
        {
            // CreateDirectory does nothing when the folder exists and AppendAllText creates the
            // file, so the first entry needs no setup; a failure here still throws to the caller,
            // even from Connect's catch.
            Directory.CreateDirectory(SyncSettings.mDir);
            File.AppendAllText(Path.Combine(SyncSettings.mDir, fileName), text);
        }
    }
}
