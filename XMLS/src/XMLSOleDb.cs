/*
 * Runs SQL text and stored procedures over OLE DB for one connection string, holding at most one
 * OleDbConnection at a time in sqlConn. Open creates and opens a connection only when none is
 * held, and Close or Dispose releases it and clears sqlConn so the next Open starts fresh. The
 * query and command methods mostly follow one pattern: Open, run a new OleDbCommand on sqlConn,
 * then Close in a finally block. The two DataReader overloads return with the connection still
 * open, since the reader needs it. Most failures surface as a plain Exception whose message is the
 * provider's message, then a line break, then the SQL text.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;

namespace XMLS
{
	/// <summary>
	/// OleDb 資料庫連結類別
	/// </summary>
	public class XMLSOleDb:IDisposable,XMLSIDb {

        /// <summary>
        /// Write-only; set it before any query, since Open does nothing while it is null.
        /// </summary>
        public string Connect {
            set { connect = value; }
        }
		private string connect;
		/// <summary>
		/// Null whenever no connection is held; Close and Dispose reset it, and Open tests it to
		/// decide whether to create one.
		/// </summary>
		private OleDbConnection sqlConn = null;

		/// <summary>
		/// 無參考
		/// </summary>
		public XMLSOleDb() { }

        /// <summary>
        /// 指定connectionName連線
        /// </summary>
        /// <param name="directoryName">目錄名</param>
        /// <param name="connectionName">連線路徑</param>
        public XMLSOleDb(string directoryName, string connectionName) {

            // Resolved once at construction and throws KeyNotFoundException if the name is not
            // configured for that directory; later changes made through XMLSDbFactory do not reach
            // this instance.
            connect = XMLSDbFactory.GetAt(directoryName, connectionName).ConnectionStrings;
        }

		/// <summary>
		/// 開啟OleDbConnection
		/// </summary>
		public void Open() {
			// With no connection string, sqlConn stays null and the failure appears only when a
			// command runs.
			if (connect == null) {
				return;
			}
			// A connection that is already held is reused, so calling Open twice opens only once.
			if (sqlConn == null) {
				sqlConn = new OleDbConnection(connect);
				sqlConn.Open();
			}
		}


		/// <summary>
		/// 關閉OleDbConnection
		/// </summary>
		public void Close() {
			if (sqlConn != null) {
                // Setting sqlConn to null lets the next Open build a new connection.
                sqlConn.Close();
                sqlConn = null;
            }
		}

        /// <summary>
        /// 釋放OleDbConnection
        /// </summary>
        public void Dispose()
        {
            if (sqlConn != null)
            {
                // Disposes instead of closing; once sqlConn is null, repeated calls do nothing.
                sqlConn.Dispose();
                sqlConn = null;
            }
        }

        /// <summary>
        /// 取得資料庫類型
        /// </summary>
        /// <returns></returns>
        public XMLSDbType GetDbType()
        {
            return XMLSDbType.OleDb;
        }

        /// <summary>
		/// 回傳DataBase Select結果集到DataSet物件
		/// </summary>
		/// <param name="strSql">回傳Sql指令，此Sql按入參數必須加上sql</param>
		/// <returns>DataSet</returns>
		public DataSet DataSet(string strSql) {
			Open();
			OleDbCommand objCmd = new OleDbCommand();
			OleDbDataAdapter objAdapter = new OleDbDataAdapter();
			DataSet ds = new DataSet();
			objCmd.Connection = sqlConn;
			try {
				objCmd.CommandText = strSql;
				objAdapter.SelectCommand = objCmd;
				// Fill loads every result set the SQL returns, one DataTable for each.
				objAdapter.Fill(ds);
			} catch (Exception ex) {
				ds.Clear();
				// Only the message survives; the original exception type and stack trace are not
				// carried over, and the SQL text follows after a line break.
				throw new Exception(ex.Message + "\r\n" + strSql);
			} finally {
                Close();
            }
            return ds;
		}

        /// <summary>
        /// 回傳DataBase Select結果集的第一筆到DataRow物件
        /// </summary>
        /// <param name="strSql">回傳Sql指令，此Sql按入參數必須加上sql</param>
        /// <returns>DataRow</returns>
        public DataRow DataRow(string strSql)
        {
            Open();
            OleDbCommand objCmd = new OleDbCommand();
            OleDbDataAdapter objAdapter = new OleDbDataAdapter();
            DataSet ds = new DataSet();
            objCmd.Connection = sqlConn;
            try
            {
                objCmd.CommandText = strSql;
                objAdapter.SelectCommand = objCmd;
                objAdapter.Fill(ds);
            }
            catch (Exception ex)
            {
                ds.Clear();
                throw new Exception(ex.Message + "\r\n" + strSql);
            }
            finally
            {
                Close();
            }
            // Only the first row of the first table is returned; a query with no rows gives null.
            if (ds.Tables[0].Rows.Count > 0)
            {
                return ds.Tables[0].Rows[0];
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// 回傳DataBase Select單筆結果集到Hashtable物件
        /// </summary>
        /// <param name="strSql">回傳Sql指令，此Sql按入參數必須加上sql</param>
        /// <returns>Hashtable</returns>
        public Hashtable DataMap(string strSql)
        {
            Open();
            Hashtable _ht = new Hashtable();
            OleDbDataReader dr = null;
            OleDbCommand objCmd = new OleDbCommand();
            objCmd.Connection = sqlConn;
            objCmd.CommandText = strSql;
            try
            {
                // Only the first row is read; each column name becomes a key, and Add throws if
                // two columns share a name, which is rethrown with the SQL text.
                dr = objCmd.ExecuteReader();
                if (dr.Read())
                {
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        _ht.Add(dr.GetName(i), dr[i]);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + "\r\n" + strSql);
            }
            finally
            {
                if (dr != null)
                {
                    // The reader is closed before the connection, and both steps run even when
                    // reading failed.
                    dr.Close();
                }
                Close();
            }
            // No row, or a row with no columns, gives null rather than an empty table.
            if (_ht.Count > 0)
            {
                return _ht;
            }
            else
            {
                return null;
            }
        }

		/// <summary>
		/// 回傳DataBase Select結果集到IDataReader物件
		/// </summary>
		/// <param name="strSql">回傳Sql指令，此Sql按入參數必須加上sql</param>
		/// <returns>IDataReader</returns>
        public OleDbDataReader DataReader(string strSql)
        {
            Open();
            OleDbDataReader dr = null;
            OleDbCommand objCmd = new OleDbCommand();
            objCmd.Connection = sqlConn;
            objCmd.CommandText = strSql;
            try
            {
                // The connection stays open, even on failure, because the returned reader reads
                // through it; the caller must close the reader and then call Close or Dispose.
                dr = objCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + "\r\n" + strSql);
            }
            return dr;
        }

        /// <summary>
        /// 回傳DataBase Select結果集到IDataReader物件
        /// </summary>
        /// <param name="strSql">回傳Sql指令，此Sql按入參數必須加上sql</param>
        /// <param name="cb">CommandBehavior</param>
        /// <returns>IDataReader</returns>
        public OleDbDataReader DataReader(string strSql , System.Data.CommandBehavior cb)
        {
            Open();
            OleDbDataReader dr = null;
            OleDbCommand objCmd = new OleDbCommand();
            objCmd.Connection = sqlConn;
            objCmd.CommandText = strSql;
            try
            {
                // With CommandBehavior.CloseConnection, closing the reader also closes the
                // connection, but sqlConn keeps holding that closed connection until Close or
                // Dispose runs.
                dr = objCmd.ExecuteReader( cb );
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + "\r\n" + strSql);
            }
            return dr;
        }

		/// <summary>
		/// 執行DataBase Select指令，回傳第一行第一欄的結果
		/// </summary>
		/// <param name="strSql">回傳Sql指令，此Sql按入參數必須加上sql</param>
		/// <returns>object</returns>
		public object ExecuteScalar(string strSql) {
			Open();
			// Replaced by the result of ExecuteScalar: null when the query returns no rows, and
			// DBNull.Value when the first cell is NULL.
			Object obj = new Object();
			OleDbCommand objCmd = new OleDbCommand();
			objCmd.Connection = sqlConn;
			objCmd.CommandText = strSql;
			try {
				obj = objCmd.ExecuteScalar();
			} catch (Exception e) {
				throw new Exception(e.Message + "\r\n" + strSql);
			} finally {
                Close();
            }
            return obj;
		}


		/// <summary>
		/// 執行Insert,Update, Delete Sql指令，回傳受影響行數
		/// </summary>
		/// <param name="strSql">執行Sql指令，此Sql按入參數必須加上sql</param>
		/// <returns>int</returns>
		public int ExecuteNonQuery(string strSql) {
			int rows = 0;
			Open();
			OleDbCommand objCmd = new OleDbCommand();
			objCmd.Connection = sqlConn;
			objCmd.CommandText = strSql;
			try {
				// Returns the row count reported by the provider; for statements other than
				// INSERT, UPDATE and DELETE this is -1.
				rows = objCmd.ExecuteNonQuery();
			} catch (Exception e) {
				rows = -1;
				throw new Exception(e.Message + "\r\n" + strSql);
			} finally {
                Close();
            }
            return rows;
		}

        /// <summary>
        /// 執行Insert,Update, Delete Sql指令，回傳受影響行數
        /// </summary>
        /// <param name="cmd">要執行的OleDbCommand</param>
        /// <returns>int</returns>
        public int ExecuteNonQuery(ref OleDbCommand  cmd)
        {
            int rows = 0;
            Open();
            // The caller's command gets sqlConn assigned and still holds it after the finally has
            // closed it; unlike the string overload, errors here carry only the message, without
            // SQL text.
            cmd.Connection = sqlConn;
            try
            {
                rows = cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                rows = -1;
                throw new Exception(e.Message);
            }
            finally {
                Close();
            }
            return rows;
        }

		/// <summary>
		/// 在一個連線中執行commit和rollback，有一個Sql失敗則Rollback
		/// </summary>
		/// <param name="strSql">執行Sql指令，此Sql按入參數必須加上sql</param>
		/// <returns></returns>
		public bool ExecuteTransaction(string strSql) {
			bool success = false;
			Open();
			OleDbCommand objCmd = new OleDbCommand();
			// The transaction covers only this one command, so several statements must be sent
			// together in one strSql.
			OleDbTransaction ot = sqlConn.BeginTransaction();
			objCmd.Connection = sqlConn;
			objCmd.CommandText = strSql;
			objCmd.Transaction = ot;
			try {
				objCmd.ExecuteNonQuery();
				// Whenever the method returns, it returns true; every failure rolls back and
				// throws instead of returning false.
				ot.Commit();
				success = true;
			} catch (Exception ex) {
				ot.Rollback();
				throw new Exception(ex.Message + "\r\n" + strSql);
			} finally {
                Close();
            }
            return success;
		}



		// 預存程序 式別轉換
		private OleDbCommand CreateCommand(string procName, OleDbParameter[] prams) {
			Open();
			// Opens the connection and leaves it open; the caller must close it, as
			// ExecuteProcedure does in its finally.
			OleDbCommand cmd = new OleDbCommand(procName, sqlConn);
			cmd.CommandType = CommandType.StoredProcedure;
			if (prams != null) {
				foreach (OleDbParameter parameter in prams) {
					cmd.Parameters.Add(parameter);
				}
			}
			// OleDb binds by position, so the return-value parameter goes first and the caller's
			// parameters must already be in procedure order.
			cmd.Parameters.Insert(0, new OleDbParameter("ReturnValue", OleDbType.Integer, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
			return cmd;
		}

		/// <summary>
		/// 不使用 sqlParams，使用原生OleParameter 執行 預存程序
		/// </summary>
		/// <param name="procName">預存程序名稱</param>
		/// <param name="prams">OleDbParameter.... 依預存程序的參數排序</param>
		/// <returns> 傳回 訂義的 ReturnValue int值 </returns>
		public int ExecuteProcedure(string procName, OleDbParameter[] prams) {
			OleDbCommand cmd = CreateCommand(procName, prams);
			try {
				cmd.ExecuteNonQuery();
			} finally {
				Close();
			}
			// Read after Close, since parameter values stay on the command; the cast expects the
			// procedure to have returned an integer.
			return (int)cmd.Parameters["ReturnValue"].Value;
		}

		/// <summary>
		/// 使用 sqlParams，屬性化的參數 執行 預存程序
		/// </summary>
		/// <param name="procName">預存程序名稱</param>
		/// <param name="sqlPrams">SqlParams 型別的參數</param>
		/// <returns> 傳回 訂義的 ReturnValue int值 </returns>
		public int ExecuteProcedure(string procName, SqlParams sqlPrams) {
			Open();
			// Builds the same command as CreateCommand, but converts each SqlDataValue through
			// sqlPrams.ToOleDbParameter, in the order held by sqlPrams.Params.
			OleDbCommand cmd = new OleDbCommand(procName, sqlConn);
			cmd.CommandType = CommandType.StoredProcedure;
			if (sqlPrams != null) {
				foreach (SqlDataValue dv in sqlPrams.Params) {
	                cmd.Parameters.Add(sqlPrams.ToOleDbParameter(dv));
				}
			}
			cmd.Parameters.Insert(0, new OleDbParameter("ReturnValue", OleDbType.Integer, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
			try {
				cmd.ExecuteNonQuery();
			} finally {
				Close();
			}
			return (int)cmd.Parameters["ReturnValue"].Value;
		}


    }
}
