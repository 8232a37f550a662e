/*
 * Runs the database tags of an XML-driven script. ParseXml reads the element's method attribute
 * and hands the shell and node to the matching handler. Almost every handler first resolves a
 * connection: the factory's "default" one when the connection attribute is empty, otherwise a
 * shell variable that must hold an XMLSIDb. It then reads or builds a SQL string, executes it, and
 * stores the result in shell.VarTable under the element's name attribute. Insert, update and
 * delete assemble their statements from shell variables and format each value by the field type of
 * an optional verify object. Failures go through shell.Error, whose result is returned, or through
 * shell.ThrowError followed by XMLSRun.Error.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
 
namespace XMLS
{
	/// <summary>
	/// 数据操作控制标签
	/// </summary>
	public class XMLSTagDb
	{
		///<summary>
		///解释标签
		///</summary>
		public static XMLSRun ParseXml(XMLSShell shell,XmlNode node)
		{
			// GetAttribute yields an empty string when method is absent, so a missing or unknown
			// method falls to default and returns Continue without running anything.
			switch(((XmlElement)node).GetAttribute("method"))
			{
				case "table":
					return TagMethodTable(shell,node);
				case "row":
					return TagMethodRow(shell,node);
				case "scalar":
					return TagMethodScalar(shell,node);
				case "nonQuery":
					return TagMethodNonQuery(shell,node);
				case "rowMap":
					return TagMethodMap(shell,node);
				case "transaction":
					return TagMethodTransaction(shell,node);
				case "select":
					return TagMethodSelect(shell,node);
				case "delete":
					return TagMethodDelete(shell,node);
				case "insert":
					return TagMethodInsert(shell,node);
				case "update":
					return TagMethodUpdate(shell,node);
				case "count":
					return TagMethodCount(shell,node);
				case "type":
					return TagMethodType(shell,node);
				case "connection":
					return TagMethodConnection(shell,node);
			    default:
					return XMLSRun.Continue;
			}//sw
		}//function

		///<summary>
		///获得类型
		///</summary>
		public static XMLSRun TagMethodType(XMLSShell shell,XmlNode node)
		{
			// Unlike the other handlers, this one names a configured connection through
			// connectionName, not a shell variable through connection; an empty value means
			// "default".
			string connectionName = ((XmlElement)node).GetAttribute("connectionName");
			if(connectionName==string.Empty)
			{
				connectionName = "default";
			}
			// A null provider is reported with error code 2 and ends the tag with Error.
			XMLSDbProvider db = XMLSDbFactory.GetAt(shell.Directory,connectionName);
			if(db!=null)
			{
				// Stores the provider's DbType as a string rather than as the enum value.
				shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DbType.ToString();
			}
			else
			{
				shell.ThrowError(node,connectionName,2);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}
		

		///<summary>
		///连接
		///</summary>
		public static XMLSRun TagMethodConnection(XMLSShell shell,XmlNode node)
		{
			string connectionName = ((XmlElement)node).GetAttribute("connectionName");
			if(connectionName==string.Empty)
			{
				connectionName = "default";
			}
			// The XMLSIDb is stored so later tags can name this variable in their connection
			// attribute.
			XMLSIDb db = XMLSDbFactory.GetDb(shell.Directory,connectionName);
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db;
			return XMLSRun.Continue;
		}

		/// <summary>
		/// 表
		/// </summary>
		public static XMLSRun TagMethodTable(XMLSShell shell,XmlNode node)
		{
			// Connection resolution, repeated in each handler below: an empty attribute takes the
			// factory's default connection. Otherwise the attribute must name an existing variable
			// (else VAR_NOT_EXISTS) whose value is an XMLSIDb (else VAR_FORMAT).
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string sql = ((XmlElement)node).GetAttribute("sql");
			// ParseValues rewrites sql in place through ref and receives the listed SQL
			// punctuation as delimiters. Any outcome other than Continue is reported as
			// VAR_NOT_EXISTS, with the current sql text as the detail.
			if(XMLSTextParse.ParseValues(shell,node,ref sql,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				return shell.Error(node,sql,XError.VAR_NOT_EXISTS);
			}
			// Only the first table of the returned DataSet is kept.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DataSet(sql).Tables[0];
			return XMLSRun.Continue;
		}//function

		/// <summary>
		/// 行集
		/// </summary>
		public static XMLSRun TagMethodRow(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string sql = ((XmlElement)node).GetAttribute("sql");
			if(XMLSTextParse.ParseValues(shell,node,ref sql,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				return shell.Error(node,sql,XError.VAR_NOT_EXISTS);
			}
			// Stores whatever DataRow returns for the query.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DataRow(sql);  
			return XMLSRun.Continue;
		}//function
		
		///<summary>
		///影射
		///</summary>
		public static XMLSRun TagMethodMap(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string sql = ((XmlElement)node).GetAttribute("sql");
			if(XMLSTextParse.ParseValues(shell,node,ref sql,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				return shell.Error(node,sql,XError.VAR_NOT_EXISTS);
			}
			// Stores the DataMap result of the query.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DataMap(sql);

			return XMLSRun.Continue;
		}//function
		
		///<summary>
		///标量
		///</summary>
		public static XMLSRun TagMethodScalar(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string sql = ((XmlElement)node).GetAttribute("sql");
			if(XMLSTextParse.ParseValues(shell,node,ref sql,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				return shell.Error(node,sql,XError.VAR_NOT_EXISTS);
			}
			// The scalar object is stored as returned by ExecuteScalar, without conversion.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.ExecuteScalar(sql);
			return XMLSRun.Continue;
		}//function
		
		///<summary>
		///操作
		///</summary>
		public static XMLSRun TagMethodNonQuery(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string sql = ((XmlElement)node).GetAttribute("sql");
			if(XMLSTextParse.ParseValues(shell,node,ref sql,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				return shell.Error(node,sql,XError.VAR_NOT_EXISTS);
			}
			// Stores the ExecuteNonQuery result, typically the affected-row count.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.ExecuteNonQuery(sql);
			return XMLSRun.Continue;
		}//function

		///<summary>
		///事务
		///</summary>
		public static XMLSRun TagMethodTransaction(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			// The entire substituted sql string is passed to ExecuteTransaction. Its boolean
			// outcome is stored as the integer 1 or 0.
			string sql = ((XmlElement)node).GetAttribute("sql");
			if(XMLSTextParse.ParseValues(shell,node,ref sql,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				return shell.Error(node,sql,XError.VAR_NOT_EXISTS);
			}
			//解析标签-结束
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.ExecuteTransaction(sql)?1:0;
			return XMLSRun.Continue;
		}//function

		///<summary>
		///插入
		///</summary>
		public static XMLSRun TagMethodInsert(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string table = ((XmlElement)node).GetAttribute("table");
			// The data attribute names a shell variable that must hold a Hashtable mapping column
			// names to values.
			string refObj = ((XmlElement)node).GetAttribute("data");
			if(!shell.GetVar(refObj,out connObj))
			{
				shell.ThrowError(node,refObj,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable data;
			if(connObj is Hashtable)
			{
				data = (Hashtable)connObj;
			}
			else
			{
				return shell.Error(node,"ref:" + refObj,XError.VAR_FORMAT);
			}
			string verify = ((XmlElement)node).GetAttribute("verify");
			// The table attribute goes through GetValueString, which returns the resolved table
			// name through the out argument.
			if(!shell.GetValueString(table,out table))
			{
				shell.ThrowError(node,table,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			XMLSVerify xsVerify = null;
			// Without a verify attribute xsVerify stays null, so every value is written as quoted
			// text.
			if(verify!=string.Empty)
			{
				if(!shell.GetVar(verify,out connObj))
				{
					return shell.Error(node,verify,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSVerify)
				{
					xsVerify = (XMLSVerify)connObj;
				}
				else
				{
					return shell.Error(node,verify,XError.VAR_FORMAT);
				}
			}
			StringBuilder sbSql = new StringBuilder();			//Sql语句
			StringBuilder sbFiled = new StringBuilder();		//插入字段
			StringBuilder sbValue = new StringBuilder();		//插入值
			// Read once; only Date fields use it, to choose the date literal form.
			XMLSDbType dbType = db.GetDbType();
			sbSql.Append("insert into " + table + "(");
			// Hashtable order is unspecified, but each column and its value are appended in the
			// same pass, so the two lists stay paired. For example, {name:"O'Neil", age:"30"} with
			// age typed Num gives insert into t([name],[age]) values('O''Neil',30), possibly with
			// the pair order swapped.
			foreach(DictionaryEntry item in data)
			{
				sbFiled.Append("[" + item.Key + "],");
				if(xsVerify==null)
				{
					// Single quotes inside the value are doubled before it is wrapped in quotes.
					sbValue.AppendFormat("'{0}',",item.Value.ToString().Replace("'","''"));
				}
				else
				{
					VerifyField keyVerifyField = xsVerify.GetVerifyField(item.Key.ToString());
					if(keyVerifyField!=null)
					{
						switch(keyVerifyField.Type)
						{
							case VerifyType.Text:
								sbValue.AppendFormat("'{0}',",Convert.ToString(item.Value).Replace("'","''"));
							break;
							case VerifyType.Num:
								// Num values must pass IsNumeric and are then written unquoted; a
								// failure reports VAR_BAD with the key and value.
								if(!XMLSTagVerify.IsNumeric(Convert.ToString(item.Value)))
								{
									return shell.Error(node,item.Key + ":" + item.Value,XError.VAR_BAD);
								}
								sbValue.AppendFormat("{0},",item.Value);
							break;
							case VerifyType.Date:
								// On OleDb a date goes between # marks as given; other providers
								// get a quoted string with apostrophes doubled.
								if(dbType==XMLSDbType.OleDb)
								{
									sbValue.AppendFormat("#{0}#,",item.Value);
								}
								else
								{
									sbValue.AppendFormat("'{0}',",Convert.ToString(item.Value).Replace("'","''"));
								}
							break;
							case VerifyType.Var:
								// Var values are inserted as-is, with no quoting, escaping or
								// check.
								sbValue.AppendFormat("{0},",item.Value);
							break;
						}
					}
					else
					{
						// Fields that the verify object does not list fall back to quoted text.
						sbValue.AppendFormat("'{0}',",Convert.ToString(item.Value).Replace("'","''"));
					}
				}
			}
			// Removes the trailing comma from both lists. An empty Hashtable leaves both builders
			// empty, and setting Length to -1 throws ArgumentOutOfRangeException.
			sbFiled.Length = sbFiled.Length - 1;
			sbValue.Length = sbValue.Length - 1;
			sbSql.Append(sbFiled.ToString());
			sbSql.Append(") values(");
			sbSql.Append(sbValue.ToString());
			sbSql.Append(")");
			// Stores the ExecuteNonQuery result under the name attribute.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.ExecuteNonQuery(sbSql.ToString());
			return XMLSRun.Continue;
		}//function

		///<summary>
		///更新
		///</summary>
		public static XMLSRun TagMethodUpdate(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string table = ((XmlElement)node).GetAttribute("table");	//表名
			string refObj = ((XmlElement)node).GetAttribute("data");
			// key names the column that selects the row; it is excluded from the set list and used
			// only in the where clause.
			string key = ((XmlElement)node).GetAttribute("key");		//KEY
			string verify = ((XmlElement)node).GetAttribute("verify");	//验证
			if(!shell.GetValueString(table,out table))
			{
				shell.ThrowError(node,"table:" + table,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(!shell.GetValueString(key,out key))
			{
				shell.ThrowError(node,"key:" + key,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(!shell.GetVar(refObj,out connObj))
			{
				shell.ThrowError(node,"ref:" + refObj,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable data;
			if(connObj is Hashtable)
			{
				data = (Hashtable)connObj;
			}
			else
			{
				return shell.Error(node,"ref:" + refObj,XError.VAR_FORMAT);
			}
			XMLSVerify xsVerify = null;
			if(verify!=string.Empty)
			{
				if(!shell.GetVar(verify,out connObj))
				{
					return shell.Error(node,"verify:" + verify,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSVerify)
				{
					xsVerify = (XMLSVerify)connObj;
				}
				else
				{
					return shell.Error(node,"verify:" + verify,XError.VAR_FORMAT);
				}
			}
			//获取数据库类型
			XMLSDbType dbType = db.GetDbType();
			StringBuilder sbSql = new StringBuilder();
			//生成SQL语句
			sbSql.Append("update " + table + " set ");
			// Every entry except the key becomes a [column]=value pair, formatted by the same type
			// rules as TagMethodInsert.
			foreach(DictionaryEntry item in data)
			{
				//如果不是KEY
				if(item.Key.ToString()!=key)
				{
					if(xsVerify==null)
					{
						sbSql.AppendFormat("[{0}]='{1}',",item.Key,Convert.ToString(item.Value).Replace("'","''"));
					}
					else
					{
						VerifyField keyVerifyField = xsVerify.GetVerifyField(item.Key.ToString());
						if(keyVerifyField!=null)
						{
							switch(keyVerifyField.Type)
							{
								case VerifyType.Text:
									sbSql.AppendFormat("[{0}]='{1}',",item.Key,Convert.ToString(item.Value).Replace("'","''"));
								break;
								case VerifyType.Num:
									if(!XMLSTagVerify.IsNumeric(Convert.ToString(item.Value)))
									{
										return shell.Error(node,item.Key + ":" + item.Value,XError.VAR_BAD);
									}
									sbSql.AppendFormat("[{0}]={1},",item.Key,item.Value);
								break;
								case VerifyType.Date:
									if(dbType==XMLSDbType.OleDb)
									{
										sbSql.AppendFormat("[{0}]=#{1}#,",item.Key,item.Value);
									}
									else
									{
										sbSql.AppendFormat("[{0}]='{1}',",item.Key,Convert.ToString(item.Value).Replace("'","''"));
									}
								break;
								case VerifyType.Var:
									sbSql.AppendFormat("[{0}]={1},",item.Key,item.Value);
								break;
							}
						}
						else
						{
							sbSql.AppendFormat("[{0}]='{1}',",item.Key,Convert.ToString(item.Value).Replace("'","''"));
						}
					}
				}
			}
			// Drops the comma after the last set pair before the where clause is appended.
			sbSql.Length = sbSql.Length - 1;
			{
				//配置条件
				if(data.ContainsKey(key))
				{
					// The key's verify type picks the where literal. For example, with key id
					// typed Num and data {id:"7", title:"A"}, the statement is update t set
					// [title]='A' where [id]=7.
					VerifyField keyVerifyField = xsVerify==null?null:xsVerify.GetVerifyField(key);
					if(keyVerifyField!=null)
					{
						switch(keyVerifyField.Type)
						{
							case VerifyType.Text:
								sbSql.AppendFormat(" where [{0}]='{1}'" ,key,data[key].ToString().Replace("'","''"));
							break;
							case VerifyType.Num:
								if(!XMLSTagVerify.IsNumeric(Convert.ToString(data[key])))
								{
									return shell.Error(node,key + ":" + data[key],XError.VAR_BAD);
								}
								sbSql.AppendFormat(" where [{0}]={1}" ,key,data[key].ToString().Replace("'","''"));
							break;
							case VerifyType.Date:
								if(dbType==XMLSDbType.OleDb)
								{
									sbSql.AppendFormat(" where [{0}]=#{1}#" ,key,data[key].ToString().Replace("'","''"));
								}
								else
								{
									sbSql.AppendFormat(" where [{0}]='{1}'" ,key,data[key].ToString().Replace("'","''"));
								}
							break;
							case VerifyType.Var:
								sbSql.AppendFormat(" where [{0}]={1}" ,key,data[key]);
							break;
						}
					}
					else
					{
						sbSql.AppendFormat(" where [{0}]='{1}'" ,key,data[key].ToString().Replace("'","''"));
					}

					// The statement runs only when data contains the key; otherwise error code 2
					// is raised and nothing executes.
					shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.ExecuteNonQuery(sbSql.ToString());
				}
				else
				{

					shell.ThrowError(node,"key:" + key,2);
					return XMLSRun.Error;
				}
				return XMLSRun.Continue;
			}
		}//function
		
		///<summary>
		///删除
		///</summary>
		public static XMLSRun TagMethodDelete(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			// Read before the attributes because the Date case below needs it.
			XMLSDbType dbType = db.GetDbType();
			string table = ((XmlElement)node).GetAttribute("table");	//表名
			// value resolves to a comma-separated list of key values to delete.
			string value = ((XmlElement)node).GetAttribute("value");	//值
			string key = ((XmlElement)node).GetAttribute("key");		//KEY
			string verify = ((XmlElement)node).GetAttribute("verify");	//验证
			
			if(!shell.GetValueString(value,out value))
			{
				shell.ThrowError(node,value,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(!shell.GetValueString(table,out table))
			{
				shell.ThrowError(node,table,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			XMLSVerify xsVerify = null;
			VerifyField vf=null;
			if(verify!=string.Empty)
			{
				if(!shell.GetVar(verify,out connObj))
				{
					return shell.Error(node,"verify:" + verify,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSVerify)
				{
					xsVerify = (XMLSVerify)connObj;
					// Only the key column's verify field matters here; with no verify attribute vf
					// stays null, and every value is quoted as text.
					vf = xsVerify.GetVerifyField(key);
				}
				else
				{
					return shell.Error(node,"verify:" + verify,XError.VAR_FORMAT);
				}
			}
			int num = 0;	
			// Empty pieces are skipped and not counted, so "3,,5" deletes two keys and "" deletes
			// none.
			string[] values = value.Split(',');
			//构造语句
			StringBuilder sbSql = new StringBuilder();
            // Table and key are wrapped in brackets here, whereas insert and update write the
            // table name bare.
            sbSql.Append("delete from [" + table + "] where [" + key + "] in (");
			for(int i=0;i<values.Length;i++)
			{
				if(values[i]!=string.Empty)
				{
					if(vf!=null)
					{
						switch(vf.Type)
						{
							case VerifyType.Text:
								sbSql.AppendFormat("'{0}',",values[i].Replace("'","''"));
							break;
							// Num and Var share the unquoted output, but only Num values are
							// checked by IsNumeric. For example, "3,5" with id typed Num gives
							// delete from [t] where [id] in (3,5).
							case VerifyType.Num:case VerifyType.Var:
								if(vf.Type==VerifyType.Num && !XMLSTagVerify.IsNumeric(values[i]))
								{
									return shell.Error(node,key + ":" + values[i],XError.VAR_BAD);
								}
								sbSql.AppendFormat("{0},",values[i]);
							break;
							case VerifyType.Date:
							if(dbType==XMLSDbType.OleDb)
							{
								sbSql.AppendFormat("#{0}#,",values[i].Replace("'","''"));
							}
							else
							{
								sbSql.AppendFormat("'{0}',",values[i].Replace("'","''"));
							}
							break;
						}
					}
					else
					{
						sbSql.AppendFormat("'{0}',",values[i].Replace("'","''"));
					}
					num++;
				}
			}
			// Removes the last comma. When num is 0 it removes the opening parenthesis instead,
			// but that text is never executed.
			sbSql.Length = sbSql.Length - 1;
			sbSql.Append(")");
			//如果有
			if(num>0)
			{
				shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.ExecuteNonQuery(sbSql.ToString());
			}
			else
			{
				// With no usable values no query runs, and the count stored is 0.
				shell.VarTable[((XmlElement)node).GetAttribute("name")] = 0;
			}
			return XMLSRun.Continue;
		}//function

		///<summary>
		///多条件查询
		///</summary>
		public static XMLSRun TagMethodSelect(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			// table, columns, order and where are each resolved through GetValueString before the
			// query is built.
			string table = ((XmlElement)node).GetAttribute("table");		//表名
			if(!shell.GetValueString(table,out table))
			{
				shell.ThrowError(node,table,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string columns = ((XmlElement)node).GetAttribute("columns");	//列名
			if(!shell.GetValueString(columns,out columns))
			{
				shell.ThrowError(node,columns,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string order = ((XmlElement)node).GetAttribute("order");		//排序		
			if(!shell.GetValueString(order,out order))
			{
				shell.ThrowError(node,order,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string where = ((XmlElement)node).GetAttribute("where");		//条件
			if(!shell.GetValueString(where,out where))
			{
				shell.ThrowError(node,where,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Only where also goes through variable substitution; the other three parts are used
			// as resolved.
			if(XMLSTextParse.ParseValues(shell,node,ref where,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				shell.ThrowError(node,where,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string count = ((XmlElement)node).GetAttribute("count");	//行数
			// A count attribute switches to a paged query; count, index and size must all resolve
			// to integers.
			if(count!=string.Empty)
			{
				int intCount;
				if(!shell.GetValueInteger(count,out intCount))
				{
					shell.ThrowError(node,count,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				int index;
				int size;
				string itemIndex = ((XmlElement)node).GetAttribute("index");	//索引
				if(!shell.GetValueInteger(itemIndex,out index))
				{
					shell.ThrowError(node,itemIndex,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				// Page index is clamped to at least 1, so 0 or -3 becomes 1.
				index = index<1?1:index;
				string itemSize = ((XmlElement)node).GetAttribute("size");		//大小
				if(!shell.GetValueInteger(itemSize,out  size))
				{
					shell.ThrowError(node,itemSize,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				// SelectConditionOrderPage builds the paged statement from the page size, the
				// clamped index and the resolved count.
				shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DataSet(XMLSSqlHelp.SelectConditionOrderPage(table,columns,where,order,size,index,intCount)).Tables[0];
			}
			else
			{
				// Without count, all matching rows come back in the given order.
				shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DataSet(XMLSSqlHelp.SelectConditionOrder(table,columns,where,order)).Tables[0];
			}
			return XMLSRun.Continue;
		}//function

		///<summary>
		///记录总数
		///</summary>
		public static XMLSRun TagMethodCount(XMLSShell shell,XmlNode node)
		{
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string table = ((XmlElement)node).GetAttribute("table");	//表名
			if(!shell.GetValueString(table,out table))
			{
				shell.ThrowError(node,table,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string where = ((XmlElement)node).GetAttribute("where");	//条件
			if(!shell.GetValueString(where,out where))
			{
				shell.ThrowError(node,where,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// An empty condition becomes the always-true 1>0, so the statement stays valid. For
			// example, table news gives select count(*) from news where 1>0.
			if(where==string.Empty)
			{
				where = "1>0";
			}
			if(XMLSTextParse.ParseValues(shell,node,ref where,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				shell.ThrowError(node,where,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// The scalar from ExecuteScalar is converted to an int before it is stored.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = Convert.ToInt32(db.ExecuteScalar(String.Format("select count(*) from {0} where {1}",table,where)));
			return XMLSRun.Continue;
		}//function
		
		/// <summary>
		/// 获得指定条件的Map
		/// </summary>
		public static XMLSRun TagMethodRowMap(XMLSShell shell,XmlNode node)
		{
			// Same connection resolution as the other handlers. It builds select columns from
			// table where condition and stores the DataMap result; unlike TagMethodCount, it
			// supplies no default for an empty condition.
			string connection = ((XmlElement)node).GetAttribute("connection");
			XMLSIDb db;
			object connObj;
			if(connection==string.Empty)
			{
				db = XMLSDbFactory.GetDb(shell.Directory,"default");
			}
			else
			{
				if(!shell.GetVar(connection,out connObj))
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_NOT_EXISTS);
				}
				if(connObj is XMLSIDb)
				{
					db = connObj as XMLSIDb;
				}
				else
				{
					return shell.Error(node,"connection:" + connection,XError.VAR_FORMAT);
				}
			}
			string table = ((XmlElement)node).GetAttribute("table");	//表名
			if(!shell.GetValueString(table,out table))
			{
				shell.ThrowError(node,table,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string where = ((XmlElement)node).GetAttribute("where");	//条件
			if(!shell.GetValueString(where,out where))
			{
				shell.ThrowError(node,where,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			string columns = ((XmlElement)node).GetAttribute("columns");	//列名
			if(!shell.GetValueString(columns,out columns))
			{
				shell.ThrowError(node,columns,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Substitution runs after all three attributes resolve, and only on the condition.
			if(XMLSTextParse.ParseValues(shell,node,ref where,new char[]{' ','=',',','\'','(',')',';','>','<'})!=XMLSRun.Continue)
			{
				shell.ThrowError(node,where,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = db.DataMap(String.Format("select {0} from {1} where {2}",columns,table,where));
			return XMLSRun.Continue;
		}
	}//class
}//namespace
