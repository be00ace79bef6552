/*
 * Methods that take a folder open a MercatorSqlConnection, use it and dispose it before returning.
 * Methods that take a SqlConnection or SqlCommand leave the connection to the caller. Every catch
 * goes through SetError, so LastError and LastSqlErrorNo describe the most recent failure; these
 * methods leave them untouched on success. TimeOutSqlCommands is read at each call, so a change
 * applies to the next command or bulk copy.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace MercatorApi
{
    /// <summary>
    /// SQL Server helpers. Failures do not throw: they return null or false and leave the reason in
    /// Api.LastError (and the server's error number in Api.LastSqlErrorNo).
    /// </summary>
    public static partial class Api
    {
        /// <summary>
        /// Holds the SqlException number of the last failure, or 0 when the failure was another
        /// kind of exception.
        /// </summary>
        public static int LastSqlErrorNo;
        /// <summary>
        /// Timeout in seconds, copied into CommandTimeout or BulkCopyTimeout at each call; it is 30
        /// until something sets it.
        /// </summary>
        public static int TimeOutSqlCommands = 30;

        static void SetError(Exception ex)
        {
            LastError = ex.Message;
            SqlException sqlException = ex as SqlException;
            LastSqlErrorNo = sqlException != null ? sqlException.Number : 0;
        }

        public static DataSet Zselect(string folder, string query)
        {
            using (MercatorSqlConnection connection = new MercatorSqlConnection(folder))
            using (SqlCommand command = new SqlCommand(query))
            {
                // A null Connection means the constructor could not open it and has already set
                // LastError, so the query is skipped; both using blocks dispose after the DataSet
                // is filled.
                return connection.Connection == null ? null : Zselect(connection.Connection, command);
            }
        }

        public static DataSet Zselect(MercatorSqlConnection connection, string query, params MercatorSqlParam[] parameters)
        {
            using (SqlCommand command = new SqlCommand(query))
            {
                foreach (MercatorSqlParam parameter in parameters)
                {
                    // Each parameter is added with its explicit SqlDbType; with no parameters the
                    // query runs as written, and the caller's connection stays open afterwards.
                    command.Parameters.Add(parameter.Name, parameter.Type).Value = parameter.Value;
                }
                return Zselect(connection.Connection, command);
            }
        }

        public static DataSet Zselect(SqlConnection connection, SqlCommand command)
        {
            try
            {
                command.Connection = connection;
                command.CommandTimeout = TimeOutSqlCommands;
                DataSet dataSet = new DataSet();
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    adapter.Fill(dataSet);
                }
                return dataSet;
            }
            catch (Exception ex)
            {
                SetError(ex);
                return null;
            }
        }

        public static bool SqlExec(string folder, SqlCommand command)
        {
            using (MercatorSqlConnection connection = new MercatorSqlConnection(folder))
            {
                if (connection.Connection == null)
                {
                    return false;
                }
                // The command is bound to a connection that is disposed when this method returns,
                // so running it again needs a fresh connection.
                command.Connection = connection.Connection;
                return SqlExec(command);
            }
        }

        public static bool SqlExec(SqlCommand command)
        {
            try
            {
                command.CommandTimeout = TimeOutSqlCommands;
                // The affected row count is discarded: true only means no exception was raised.
                command.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                SetError(ex);
                return false;
            }
        }

        /// <summary>
        /// Copies the rows of table into destinationTable inside the transaction (none when null).
        /// sourceName only names the data in LastError.
        /// </summary>
        public static bool BulkDataTable(DataTable table, string destinationTable, SqlConnection connection, SqlTransaction transaction, string sourceName)
        {
            try
            {
                // With a null transaction the copy runs on its own; with one, the rows commit or
                // roll back together with it.
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
                {
                    bulkCopy.DestinationTableName = destinationTable;
                    bulkCopy.BulkCopyTimeout = TimeOutSqlCommands;
                    bulkCopy.WriteToServer(table);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetError(ex);
                // For example, sourceName "Orders" and destination "dbo.T" give "Orders -> dbo.T:
                // " followed by the message. LastSqlErrorNo keeps the server number.
                LastError = sourceName + " -> " + destinationTable + ": " + LastError;
                return false;
            }
        }

        /// <summary>
        /// Commit and rollback failures are recorded but never thrown, so the caller learns of them
        /// only through LastError.
        /// </summary>
        public static void SafeCommit(SqlTransaction transaction)
        {
            try
            {
                transaction.Commit();
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }

        public static void SafeRollback(SqlTransaction transaction)
        {
            try
            {
                transaction.Rollback();
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }
    }

    public class MercatorSqlParam
    {
        internal readonly string Name;
        internal readonly object Value;
        internal readonly SqlDbType Type;

        public MercatorSqlParam(string name, object value, SqlDbType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }
    }

    /// <summary>
    /// An open connection to the database that FileCabinet.xml in the data folder names:
    /// &lt;FileCabinet&gt;&lt;ConnectionString&gt;...&lt;/ConnectionString&gt;&lt;/FileCabinet&gt;.
    /// Connection is null when it can't be opened, with the reason in Api.LastError.
    /// </summary>
    public class MercatorSqlConnection : IDisposable
    {
        public SqlConnection Connection;

        public MercatorSqlConnection(string folder) : this(folder, true)
        {
        }

        public MercatorSqlConnection(string folder, bool pooling)
        {
            try
            {
                XmlDocument cabinet = new XmlDocument();
                cabinet.Load(Api.AddBS(folder) + "FileCabinet.xml");
                // A missing file, a missing node (SelectSingleNode gives null, so InnerText
                // throws) or a malformed string all land in the catch.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(cabinet.SelectSingleNode("/FileCabinet/ConnectionString").InnerText);
                // Pooling is on through the one-argument constructor; passing false gives a
                // connection outside the pool.
                builder.Pooling = pooling;
                Connection = new SqlConnection(builder.ConnectionString);
                Connection.Open();
            }
            catch (Exception ex)
            {
                Api.LastError = ex.Message;
                // Dispose leaves Connection null, the state that every caller checks.
                Dispose();
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing, because the field is cleared after the first one.
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }
    }
}
