/*
 * Wraps one SQLite connection together with one shared data reader and one optional transaction,
 * all held in instance fields. The usual order is Open, then queryExecuteReader, queryNextRow and
 * the queryGet* readers for the current row, then queryFinalize or CloseReader. A transaction
 * opened with beginTransaction is picked up by every executeStatement call until commitTransaction
 * or rollbackTransaction clears it. Open and executeStatement turn failures into a false result.
 * The query and reader methods let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.InteropServices;

namespace AlienCommonResources
{
    public class AlienDB
    {
        /// <summary>
        /// System.Data.SQLite imports "e_sqlite3"; the SQLite shipped is SQLite3 Multiple Ciphers
        /// ("sqlite3mc"), whose sqlite3_key encrypts, so the Password key works.
        /// </summary>
        static AlienDB()
        {
            // For any library name other than e_sqlite3, returning IntPtr.Zero lets the runtime
            // fall back to its normal probing.
            NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly,
                (name, assembly, path) => name == "e_sqlite3" ? NativeLibrary.Load("sqlite3mc", assembly, path) : IntPtr.Zero);
        }

        /// <summary>
        /// Builds "key=value" pairs joined by ';'. For example, "a.db" with password "pw" gives
        /// "Data Source=a.db;Password=pw". A null password leaves the Password key out. A null file
        /// name yields an empty string.
        /// </summary>
        private string GetConnectionString(string i_fileName,string password)
        {
            if (i_fileName == null)
            {
                return "";
            }

            List<String> connListData = new List<String>();

            connListData.Add(String.Format("Data Source={0}", i_fileName));
            if (password != null)
            {
                connListData.Add(String.Format("Password={0}", password));
            }
            
            return String.Join(";", connListData);
        }
        
        private SQLiteTransaction globalTransaction;
        private SQLiteConnection Connection;
        private SQLiteDataReader DataReader;

        public bool Open(String FileName,String password)
        {            
            try
            {
                // A connection that is not Closed is reused, and the new file name and password
                // are ignored. A Broken connection, for example, only returns false and is not
                // reopened.
                if (Connection == null || Connection.State == ConnectionState.Closed)
                {
                    Connection = new SQLiteConnection(GetConnectionString(FileName,password));
                    Connection.Open();

                    return (Connection.State == ConnectionState.Open);
                }
                else
                {
                    return (Connection.State == ConnectionState.Open);
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore: " + ex.Message);
                return false;
            }                     
        }           

        public void CloseReader()
        {
            if (DataReader != null)
            {
                DataReader.Close();                
            }
        }

        public void CloseAndDispose()
        {
            this.CloseReader();
            if(Connection != null)
            {
                Connection.Close();
                // A connection in any state is disposed, and Open makes a new one.
                Connection.Dispose();
                Connection = null;
            }
        }
        public bool isDBOpen()
        {
            // False when Open was never called or the connection was disposed.
            return Connection != null && Connection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Reads the first column of the first row. When there are no rows, ExecuteScalar gives
        /// null and Convert.ToInt32(null) gives 0. A 64-bit COUNT(*) of 5 comes back as 5.
        /// </summary>
        public int queryExecuteScalar(String Query)
        {
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = Query;
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public void queryExecuteReader(String Query)
        {            
            // The command is not disposed here, and the reader stays open in the DataReader field
            // until queryFinalize or CloseReader. A second call overwrites the field without
            // closing the earlier reader.
            var cmd = Connection.CreateCommand();
            cmd.CommandText = Query;
            DataReader = cmd.ExecuteReader(CommandBehavior.SingleResult);
        }

        public Boolean queryNextRow()
        {
            // The reader starts before the first row, so this must return true before any
            // queryGet* call. It returns false once the rows are exhausted.
            return DataReader.Read();
        }

        public Boolean queryEmpty()
        {
            // HasRows is valid before the first Read, so emptiness can be checked without moving
            // the cursor.
            return !(DataReader.HasRows);
        }

        public String queryGetString(String fieldName)
        {
            // GetOrdinal throws if the current result has no column with this name.
            int index = DataReader.GetOrdinal(fieldName);
            if (DataReader.IsDBNull(index)) return String.Empty;

            return DataReader.GetString(index);
        }

        public int queryGetInteger(String fieldName)
        {
            int index = DataReader.GetOrdinal(fieldName);
            if (DataReader.IsDBNull(index)) return 0;

            // GetValue plus Convert narrows SQLite's 64-bit integers to int. A value outside the
            // int range throws OverflowException.
            return Convert.ToInt32(DataReader.GetValue(index));
        }
        public Boolean queryGetBoolean(String fieldName)
        {
            int index = DataReader.GetOrdinal(fieldName);
            if (DataReader.IsDBNull(index)) return false;

            // Any nonzero number is true, so 2 gives true and 0 gives false. NULL gives false.
            return Convert.ToBoolean(Convert.ToInt32(DataReader.GetValue(index)));
        }
        
        public Byte[] queryGetBlob(String fieldName)
        {
            int index = DataReader.GetOrdinal(fieldName);
            if (DataReader.IsDBNull(index)) return null;

            // The cast throws if the column holds something other than a byte array.
            return (Byte[])DataReader.GetValue(index);
        }

        public DateTime? queryGetDateTime(String fieldName)
        {
            int index = DataReader.GetOrdinal(fieldName);
            if (DataReader.IsDBNull(index)) return null;

            // The stored text is parsed with DateTime.Parse under the current culture. NULL maps
            // to null rather than to a default date.
            return DateTime.Parse(DataReader.GetString(index));
        }

        public void queryFinalize()
        {
            // Unlike CloseReader, this has no null check, so it throws if no query has been run
            // yet.
            DataReader.Close();
        }

        public void beginTransaction()
        {
            // Only one transaction is tracked. A second call replaces the field, and the earlier
            // transaction is left to its own object.
            globalTransaction = Connection.BeginTransaction();
        }

        public void commitTransaction()
        {
            if(globalTransaction != null)
            {
                globalTransaction.Commit();
            }
            // The field is cleared even when no transaction existed, so a repeated commit or
            // rollback does nothing.
            globalTransaction = null; //release
        }

        public void rollbackTransaction()
        {
            if (globalTransaction != null)
            {
                globalTransaction.Rollback();
            }
            globalTransaction = null; //release
        }        

        public bool executeStatement(String Statement, params SQLiteParameter[] i_parameters)
        {
            using var statement = Connection.CreateCommand();
            statement.CommandType = CommandType.Text;
            statement.CommandText = Statement;
            // With no parameters, the params array is empty and nothing is added.
            statement.Parameters.AddRange(i_parameters);

            if (globalTransaction != null)
            {
                // Without this, the command would not be tied to the open transaction.
                statement.Transaction = globalTransaction; //kind of atomic execution
            }
            try
            {
                // Any exception from execution becomes false, and a pending transaction stays
                // open, so the caller decides whether to roll back. Exceptions raised before the
                // try, such as a null Connection, still propagate.
                statement.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        

    }
}
