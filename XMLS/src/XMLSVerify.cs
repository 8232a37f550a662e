using System;
using System.Collections.Generic;
using System.Globalization;

namespace XMLS
{
	/// <summary>
	/// To easier to verify SQL Injection, set verify field attribute.
	/// </summary>
	public class VerifyField
	{
		/// <summary>
		/// Verify's field.
		/// </summary>
		public string Field;
		/// <summary>
		/// Verify's type name.
		/// </summary>
		public string Name;
		/// <summary>
		/// Verify's value type.
		/// </summary>
		public VerifyType Type;
		/// <summary>
		/// Verify's length
		/// </summary>
		public int Size;
		/// <summary>
		/// Verify value can empty or not.
		/// </summary>
		public bool Empty = true;
	}
	/// <summary>
	/// Database variable .
	/// </summary>
	public class XMLSVerify
	{
		private Dictionary<string,VerifyField> _VerifyMap 
			= new Dictionary<string,VerifyField>();
		/// <summary>
		/// Verify constructor, from verify XML attribute.
		/// </summary>
		/// <param name="field">XML attribute</param>
		public XMLSVerify(string field)
		{
			string[] verStr = field.Split(';');
			int k,k2;
			k=k2=0;
			VerifyField ver;
			foreach(string s in verStr)
			{
				if (s == string.Empty) 
					continue;
				k = s.IndexOf("(");
				k2 = s.LastIndexOf(")");
				string s2 = s.Substring(k+1,k2-k-1);
				ver = new VerifyField();
				foreach(string verAttr in s2.Split(','))
				{
					string[] at = verAttr.Split(':');
					switch(at[0])
					{
						case "text":
							ver.Type = VerifyType.Text;
							if (at.Length>1)
								ver.Size = Convert.ToInt32(at[1]);
							break;
						case "num":
							ver.Type = VerifyType.Num;
							break;
						case "date":
							ver.Type = VerifyType.Date;
							break;
						case "var":
							ver.Type = VerifyType.Var;
							break;
						case "name":
							ver.Name = at[1];
							break;
						case "empty":
							if (at[1]=="no")
								ver.Empty = false;
							break;
					}
				}
				_VerifyMap[s.Substring(0,k)] = ver;
			}
		}

		/// <summary>
		/// Return verifyfield form it's key's name.
		/// </summary>
		/// <param name="key">Field's key name</param>
		/// <returns></returns>
		public VerifyField GetVerifyField(string key)
		{
			VerifyField v;
			if (_VerifyMap.TryGetValue(key,out v))
				return v;
			return null;
		}
		/// <summary>
		/// Return SQL sections which field setting make SQL sections.
		/// </summary>
		/// <param name="key">Field key name</param>
		/// <param name="value">the value set to verifyfield</param>
		/// <param name="DbProvider">Database provider</param>
		/// <returns></returns>
		public string GetVerifyFieldSqlValue(string key,string value,XMLSDbProvider DbProvider)
		{
			VerifyField v = GetVerifyField(key);
			if (v!=null)
			{
				switch (v.Type)
				{
					case VerifyType.Text:
						return "'"+value.Replace("'","''")+"'";
					case VerifyType.Num:
						return NumericSqlValue(value);
					case VerifyType.Date:
						if (DbProvider.DbType == XMLSDbType.OleDb)
							return OleDbDateSqlValue(value);
						return "'"+value.Replace("'","''")+"'";
					case VerifyType.Var:
						return value;
				}
			}
			return value;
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
