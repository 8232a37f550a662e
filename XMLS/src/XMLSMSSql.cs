/*
 * Runs SQL text against SQL Server through SqlClient, with one short-lived connection per call.
 * Each query method opens the connection directly or through DataSet. Open creates it in sqlConn
 * from the string given to Connect, the method runs a single SqlCommand, and Close runs in a
 * finally block so the connection is released on success and failure alike. Failures during the
 * command run are rethrown as a plain Exception whose message ends with a line break and the SQL
 * text, except in ExecuteProcedure, which lets them through unchanged.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace XMLS
{
	/// <summary>
	/// SQL Server 資料庫連結類別
	/// </summary>
	public class XMLSMSSql:XMLSIDb {

        /// <summary>
        /// Write-only. Set it before any query, because Open does nothing while it is null.
        /// </summary>
        public string Connect {
            set { connect = value; }
        }
		private string connect;
		/// <summary>
		/// Non-null only between Open and Close inside one call. Open reuses it if it is already
		/// set instead of opening a second connection.
		/// </summary>
		private SqlConnection sqlConn = null;

		/// <summary>
		/// 無參考
		/// </summary>
		public XMLSMSSql() { }

		private void Open() {
			if (connect == null) {
				return;
			}
			if (sqlConn == null) {
				sqlConn = new SqlConnection(connect);
				sqlConn.Open();
			}
		}

		private void Close() {
			if (sqlConn != null) {
                sqlConn.Close();
                sqlConn = null;
            }
		}

        /// <summary>
        /// 取得資料庫類型
        /// </summary>
        public XMLSDbType GetDbType()
        {
            return XMLSDbType.MSSql;
        }

        /// <summary>
		/// 回傳DataBase Select結果集到DataSet物件
		/// </summary>
		public DataSet DataSet(string strSql) {
			// Fills a new DataSet with every result set of strSql through the adapter, then closes
			// in finally. On failure the partly filled DataSet is cleared and the error is
			// rethrown with the SQL appended.
			Open();
			SqlCommand objCmd = new SqlCommand();
			SqlDataAdapter objAdapter = new SqlDataAdapter();
			DataSet ds = new DataSet();
			objCmd.Connection = sqlConn;
			try {
				objCmd.CommandText = strSql;
				objAdapter.SelectCommand = objCmd;
				objAdapter.Fill(ds);
			} catch (Exception ex) {
				ds.Clear();
				throw new Exception(ex.Message + "\r\n" + strSql);
			} finally {
                Close();
            }
            return ds;
		}

        /// <summary>
        /// 回傳DataBase Select結果集的第一筆到DataRow物件
        /// </summary>
        public DataRow DataRow(string strSql)
        {
            // Needs a statement that returns a result set, since Tables[0] is read. With zero rows
            // the answer is null rather than an empty row.
            DataSet ds = DataSet(strSql);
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
        public Hashtable DataMap(string strSql)
        {
            // Only the first row is read, keyed by column name, with database nulls kept as
            // DBNull.Value. Two columns with the same name make Hashtable.Add throw, and that
            // error is rewrapped with the SQL like any other.
            Open();
            Hashtable _ht = new Hashtable();
            SqlDataReader dr = null;
            SqlCommand objCmd = new SqlCommand();
            objCmd.Connection = sqlConn;
            objCmd.CommandText = strSql;
            try
            {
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
                    dr.Close();
                }
                Close();
            }
            // No row gives null, not an empty table, so callers must test for null.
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
		/// 執行DataBase Select指令，回傳第一行第一欄的結果
		/// </summary>
		public object ExecuteScalar(string strSql) {
			Open();
			Object obj = new Object();
			SqlCommand objCmd = new SqlCommand();
			objCmd.Connection = sqlConn;
			objCmd.CommandText = strSql;
			try {
				// SqlCommand.ExecuteScalar gives null for no rows and DBNull.Value when the first
				// column is null. Any value this method returns comes from that call, never from
				// the initial object.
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
		public int ExecuteNonQuery(string strSql) {
			int rows = 0;
			Open();
			SqlCommand objCmd = new SqlCommand();
			objCmd.Connection = sqlConn;
			objCmd.CommandText = strSql;
			try {
				rows = objCmd.ExecuteNonQuery();
			} catch (Exception e) {
				throw new Exception(e.Message + "\r\n" + strSql);
			} finally {
                Close();
            }
            return rows;
		}

		/// <summary>
		/// 在一個連線中執行commit和rollback，有一個Sql失敗則Rollback
		/// </summary>
		public bool ExecuteTransaction(string strSql) {
			// All of strSql, which may hold several statements, runs as one command inside one
			// transaction. The method either commits and returns true or rolls back and throws, so
			// it never returns false.
			bool success = false;
			Open();
			SqlCommand objCmd = new SqlCommand();
			SqlTransaction ot = sqlConn.BeginTransaction();
			objCmd.Connection = sqlConn;
			objCmd.CommandText = strSql;
			objCmd.Transaction = ot;
			try {
				objCmd.ExecuteNonQuery();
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

		/// <summary>
		/// 使用 sqlParams，屬性化的參數 執行 預存程序
		/// </summary>
		/// <param name="procName">預存程序名稱</param>
		/// <param name="sqlPrams">SqlParams 型別的參數</param>
		/// <returns> 傳回 訂義的 ReturnValue int值 </returns>
		public int ExecuteProcedure(string procName, SqlParams sqlPrams) {
			// Adds each parameter converted by sqlPrams, then a ReturnValue parameter last. After
			// the call the connection is closed and the procedure's RETURN status is read from
			// that parameter. Errors are not caught here and reach the caller unchanged.
			Open();
			SqlCommand cmd = new SqlCommand(procName, sqlConn);
			cmd.CommandType = CommandType.StoredProcedure;
			if (sqlPrams != null) {
				foreach (SqlDataValue dv in sqlPrams.Params) {
	                cmd.Parameters.Add(sqlPrams.ToSqlParameter(dv));
				}
			}
			cmd.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
			try {
				cmd.ExecuteNonQuery();
			} finally {
				Close();
			}
			return (int)cmd.Parameters["ReturnValue"].Value;
		}
    }
}
