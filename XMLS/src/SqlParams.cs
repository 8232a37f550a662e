/*
 * Collects parameter descriptions for a database command in a list and turns each one into a
 * SqlClient or OleDb parameter. AddInParam, AddOutParam and AddParam fill a SqlDataValue with
 * name, direction, size, type and value, and append it to the list exposed by Params.
 * ToSqlParameter and ToOleDbParameter each take one such entry, map its SqlDataType through
 * ToSqlDbType or ToOleDbType, and copy size, direction and value onto the new parameter.
 */
using System;
using System.Collections;
using XMLS;
using System.Data;

namespace XMLS
{
	public class SqlParams
	{
		/// <summary>
		/// Returns the backing list itself; assigning replaces it, and later Add calls append to
		/// whatever list was assigned.
		/// </summary>
		public ArrayList Params
		{
			get
			{
				return _ArrayData;
			}
			set
			{
				_ArrayData = value;
			}
		}

		public void AddInParam(string paramName, SqlDataType dbType, int dbSize, object dbValue)
		{
			SqlDataValue sqlDataValue = default(SqlDataValue);
			sqlDataValue.Name = paramName;
			sqlDataValue.Direction = ParameterDirection.Input;
			sqlDataValue.Size = dbSize;
			sqlDataValue.Type = dbType;
			sqlDataValue.Value = dbValue;
            // Appended after earlier entries, so Params keeps the order of the Add calls.
            _ArrayData.Add(sqlDataValue);
		}

		/// <summary>
		/// Leaves Value at its default, so the converters below assign no value to the resulting
		/// output parameter.
		/// </summary>
		public void AddOutParam(string paramName, SqlDataType dbType, int dbSize)
		{
			SqlDataValue sqlDataValue = default(SqlDataValue);
			sqlDataValue.Name = paramName;
            sqlDataValue.Direction = ParameterDirection.Output;
			sqlDataValue.Size = dbSize;
			sqlDataValue.Type = dbType;
            _ArrayData.Add(sqlDataValue);
		}

		/// <summary>
		/// Accepts any ParameterDirection and always sets Value, even to null; the converters still
		/// skip a null Value when the direction is Output.
		/// </summary>
		public void AddParam(string paramName, SqlDataType dbType, int dbSize, ParameterDirection dataDirection, object dbValue)
		{
			SqlDataValue sqlDataValue = default(SqlDataValue);
			sqlDataValue.Name = paramName;
			sqlDataValue.Direction = dataDirection;
			sqlDataValue.Size = dbSize;
			sqlDataValue.Type = dbType;
			sqlDataValue.Value = dbValue;
            _ArrayData.Add(sqlDataValue);
		}

		public System.Data.SqlClient.SqlParameter ToSqlParameter(SqlDataValue sqlDataValue)
		{
			System.Data.SqlClient.SqlParameter sqlParameter;
			// A positive Size selects the constructor that fixes the length; zero or negative
			// leaves Size unset. Example: AddOutParam("@n", SqlDataType.Smallint, 0) takes the
			// two-argument constructor, gets Direction Output and keeps no Value.
			if (sqlDataValue.Size > 0)
			{
				sqlParameter = new System.Data.SqlClient.SqlParameter(sqlDataValue.Name, ToSqlDbType(sqlDataValue.Type), sqlDataValue.Size);
			}
			else
			{
				sqlParameter = new System.Data.SqlClient.SqlParameter(sqlDataValue.Name, ToSqlDbType(sqlDataValue.Type));
			}
			sqlParameter.Direction = sqlDataValue.Direction;
			// Value is set for every direction except an Output entry whose Value is null.
			if (sqlDataValue.Direction != ParameterDirection.Output || sqlDataValue.Value != null)
			{
                sqlParameter.Value = sqlDataValue.Value;
            }
			return sqlParameter;
		}

		public System.Data.OleDb.OleDbParameter ToOleDbParameter(SqlDataValue sqlDataValue)
		{
			System.Data.OleDb.OleDbParameter sqlParameter;
			if (sqlDataValue.Size > 0)
			{
				sqlParameter = new System.Data.OleDb.OleDbParameter(sqlDataValue.Name, ToOleDbType(sqlDataValue.Type), sqlDataValue.Size);
			}
			else
			{
				sqlParameter = new System.Data.OleDb.OleDbParameter(sqlDataValue.Name, ToOleDbType(sqlDataValue.Type));
			}
			sqlParameter.Direction = sqlDataValue.Direction;
			// Same rule as ToSqlParameter; only the type mapping and the parameter class differ.
			if (sqlDataValue.Direction != ParameterDirection.Output || sqlDataValue.Value != null)
			{
				sqlParameter.Value = sqlDataValue.Value;
			}
			return sqlParameter;
		}

		public System.Data.SqlDbType ToSqlDbType(SqlDataType dbType)
		{
			// Each listed SqlDataType maps to its SqlDbType namesake; any other value falls
			// through to VarChar.
			switch (dbType)
			{
				case SqlDataType.VarChar:
					return System.Data.SqlDbType.VarChar;
				case SqlDataType.NVarChar:
					return System.Data.SqlDbType.NVarChar;
				case SqlDataType.Binary:
					return System.Data.SqlDbType.Binary;
				case SqlDataType.Bit:
					return System.Data.SqlDbType.Bit;
				case SqlDataType.Tinyint:
					return System.Data.SqlDbType.TinyInt;
				case SqlDataType.Char:
					return System.Data.SqlDbType.Char;
				case SqlDataType.DateTime:
					return System.Data.SqlDbType.DateTime;
				case SqlDataType.Float:
					return System.Data.SqlDbType.Float;
				case SqlDataType.Text:
					return System.Data.SqlDbType.Text;
				case SqlDataType.Smallint:
					return System.Data.SqlDbType.SmallInt;
				default:
					return System.Data.SqlDbType.VarChar;
			}
		}

		public System.Data.OleDb.OleDbType ToOleDbType(SqlDataType dbType)
		{
			// Maps to the nearest OleDbType: NVarChar to VarWChar, DateTime to Date, Float to
			// Double and Text to LongVarChar; unlisted values become VarChar.
			switch (dbType)
			{
				case SqlDataType.VarChar:
					return System.Data.OleDb.OleDbType.VarChar;
				case SqlDataType.NVarChar:
					return System.Data.OleDb.OleDbType.VarWChar;
				case SqlDataType.Binary:
					return System.Data.OleDb.OleDbType.Binary;
				case SqlDataType.Bit:
					return System.Data.OleDb.OleDbType.TinyInt;
				case SqlDataType.Tinyint:
					return System.Data.OleDb.OleDbType.TinyInt;
				case SqlDataType.Char:
					return System.Data.OleDb.OleDbType.Char;
				case SqlDataType.DateTime:
					return System.Data.OleDb.OleDbType.Date;
				case SqlDataType.Float:
					return System.Data.OleDb.OleDbType.Double;
				case SqlDataType.Text:
					return System.Data.OleDb.OleDbType.LongVarChar;
				case SqlDataType.Smallint:
					return System.Data.OleDb.OleDbType.SmallInt;
				default:
					return System.Data.OleDb.OleDbType.VarChar;
			}
		}

		/// <summary>
		/// Starts empty for each instance and receives the entries added by the Add methods.
		/// </summary>
		private ArrayList _ArrayData = new ArrayList();
	}
}
