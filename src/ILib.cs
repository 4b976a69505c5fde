/*
 * Declares the helper operations the program calls: connecting to SQL Server, running commands,
 * counts, readers and tables, dropping and bulk-filling tables, compressing text, posting it over
 * HTTP, checking the last reply and appending to an error log.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SolviLix
{
    public interface ILib
    {
        bool Connect();
        void ExecuteQuery(string query, CommandType commandType);
        void ExecuteQuery(string query, ref SqlTransaction transaction, long timeOut);
        int RecordCount(string query);
        SqlDataReader ExecuteDataReader(string query, CommandType commandType);
        DataTable ExecuteDataTable(string query, CommandType commandType);
        void DropTable(string tableName);
        void SqlBulkInsert(DataTable rows, string tableName, string layoutQuery);
        string CompressString(string text);
        string PostRequest(string url, string data, string tableName);
        bool CheckStatusErr();
        void WriteErroLog(string message, string detail);
        void WriteErroLog(Exception ex);
        void CreateErroLog(string text, string fileName);
    }
}
