using System;
using System.Text;
using System.Data;
using System.Globalization;

namespace XMLS
{
	/// <summary>
	/// SQL Database sections help.
	/// </summary>
	public class XMLSSqlHelp
	{
		//select
		/// <summary>
		/// Select from table where condition;
		/// </summary>
		/// <param name="table">Database's table.</param>
		/// <param name="columns">DataTable's Column.</param>
		/// <param name="condition">Sql where.</param>
		public static string SelectCondition(string table,
			string columns,
			string condition)
		{
			return
				"SELECT " + columns + " "
				+ "FROM " + table + " "
				+ "WHERE " + condition;
		}
		/// <summary>
		/// Select from table where condition order by order;
		/// </summary>
		/// <param name="table">Database's table.</param>
		/// <param name="columns">DataTable's Column.</param>
		/// <param name="condition">Sql where.</param>
		/// <param name="order">Sql order by.</param>
		public static string SelectConditionOrder(string table,
			string columns,
			string condition,
			string order)
		{
			string sql = "SELECT " + columns + " FROM " + table;
			if (condition != "")
				sql += " WHERE " + condition;
			if (order != "")
				sql += " ORDER BY " + order;
			return sql;
		}

		//select page
		/// <summary>
		/// Select page from table where condition order by order;
		/// </summary>
		/// <param name="table">Database's table.</param>
		/// <param name="columns">DataTable's Column.</param>
		/// <param name="condition">Sql where.</param>
		/// <param name="order">Sql order by.</param>
		/// <param name="pageSize">Each Page's row.</param>
		/// <param name="startIndex">Page index.</param>
		public static string SelectConditionOrderPage(string table,
			string columns,
			string condition,
			string order,
			int pageSize,
			int startIndex,int totleNumber)
		{
			int PageCount = (totleNumber - 1) / pageSize + 1;
			int PageSize = pageSize;
			if (PageCount == startIndex && totleNumber % pageSize > 0) 
				PageSize = totleNumber % pageSize;
			int TopCount = startIndex*pageSize;
			if (condition == string.Empty)
                condition = "1<2";
			StringBuilder sql = new StringBuilder();
			sql.Append("select * from (select top ");
			sql.Append(PageSize);
			sql.Append(" * from (select top ");
			sql.Append(TopCount);
			sql.Append(" ");
			sql.Append(columns);
			sql.Append(" from ");
			sql.Append(table);
			sql.Append(" where ");
			sql.Append(condition);
			sql.Append(" order by ");
			sql.Append(order);
			sql.Append(") as tab1 order by ");

			string str;
			foreach (string s in order.Split(','))
			{
				str = s.ToLower().Trim();
				if (str.EndsWith(" desc"))
					sql.Append(str.Substring(0,str.Length-5));
				else if (str.EndsWith(" asc"))
				{
					sql.Append(str.Substring(0,str.Length-4));
					sql.Append(" desc");
				}
				else
				{
					sql.Append(str);
					sql.Append(" desc");
				}
				sql.Append(",");
			}
			sql.Length = sql.Length - 1;
			sql.Append(") as tab2 order by ");
			sql.Append(order);
			return sql.ToString();
		}

		/// <summary>
		/// Get Sql value string from string value and value's type.
		/// This function recommend for VarTable to DataBase.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="type"></param>
		/// <param name="connection"></param>
		/// <param name="session"></param>
		/// <returns></returns>
		public static string GetSqlValue(string value,string type,string connection,string session)
		{
			switch(type)
			{
				case "string":
					return "'" + value.Replace("'","''") + "'";
				case "numeric":
					return NumericSqlValue(value);
				case "datetime":
					switch (XMLSDbFactory.GetAt(session,connection).DbType)
					{
						case XMLSDbType.MSSql:
							return "'" + value.Replace("'","''") + "'";
						case XMLSDbType.OleDb:
							return OleDbDateSqlValue(value);
						default:
							return "'" + value.Replace("'","''") + "'";
					}
				default:
					return "'" + value.Replace("'","''") + "'";
			}
		}

		/// <summary>
		/// Get Sql value string from string value and value's type.
		/// This function recommend for select value.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="type"></param>
		/// <param name="connection"></param>
		/// <param name="session"></param>
		/// <param name="sql"></param>
		/// <returns></returns>
		public static string GetSqlValue(string value,string type,string connection,string session,string sql)
		{
			switch(type)
			{
				case "string":
					if (sql == "like")
						return "'%"+value.Replace("'","''") + "%' ";
					else
						return "'"+value.Replace("'","''") + "'";
				case "numeric":
					return NumericSqlValue(value);
				case "datetime":
					switch (XMLSDbFactory.GetAt(session,connection).DbType)
					{
						case XMLSDbType.OleDb:
							return OleDbDateSqlValue(value);
					}
					return "'" + value.Replace("'","''") + "'";
				default:
					return "'" + value.Replace("'","''") + "'";
			}
		}

		private static string NumericSqlValue(string value)
		{
			decimal d;
			if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				throw new FormatException("Invalid numeric value: " + value);
			return value;
		}

		private static string OleDbDateSqlValue(string value)
		{
			if (value == null || value.IndexOf('#') >= 0)
				throw new FormatException("Invalid date value: " + value);
			return "#" + value + "#";
		}
	}
}
