/*
 * Handles the table tag for DataTable variables in the shell's VarTable, picking a handler by the
 * method attribute. get reads a row or a cell, rowsCount the row count, and format and foreach
 * render a range of rows into one string stored under the name attribute. format expands the tag's
 * inner text once per row, while foreach copies each row into a Hashtable, hands the tag back to
 * the shell for it, and renders a parser taken from another variable.
 */
using System.Collections;
using System.Text;
using XMLS;
using System.Xml;
using System.Data;

namespace XMLS
{
	public class XMLSTagTable
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			string method = ((XmlElement)(node)).GetAttribute("method");
            // An unknown or missing method falls out of the switch and continues without error.
            switch (method)
            {
                case "get":
                    return TagMethodGet(shell, node);
                case "rowsCount":
                    return TagMethodRowsCount(shell, node);
					case "format":
                    return TagMethodFormat(shell, node);
                case "foreach":
                    return TagMethodForeach(shell, node);
            }
            return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodGet(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			string index = ((XmlElement)(node)).GetAttribute("index");

			int rowIndex = 0;
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!shell.GetValueInteger(index, out rowIndex))
			{
				shell.ThrowError(node, "index:" + index ,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, "key:" + key, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				// An empty key stores the whole DataRow; otherwise the named cell, which may be
				// DBNull.Value. A bad index or column name is caught and reported as VAR_FORMAT.
				if (key != string.Empty)
				{
					shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((DataTable)obj).Rows[rowIndex][key];
				}
				else
				{
					shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((DataTable)obj).Rows[rowIndex];
				}
			}
			catch
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodRowsCount(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((DataTable)obj).Rows.Count;
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodFormat(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string text = node.InnerText;
			object obj;
			int begin = 0;
			int end = 0;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			DataTable table;
			if (obj is DataTable)
			{
				table = (DataTable)obj;
			}
			else
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			string strBegin = ((XmlElement)(node)).GetAttribute("begin");
			// begin defaults to 0 when absent and negatives clamp to 0; end defaults to, and is
			// capped at, the row count. Example: 5 rows with begin -2 and end 10 covers rows 0 to
			// 4; begin at or past end yields an empty string.
			if (strBegin != string.Empty && !shell.GetValueInteger(strBegin, out begin))
			{
				shell.ThrowError(node, strBegin, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			begin = begin < 0 ? 0 : begin;
			string strEnd = ((XmlElement)(node)).GetAttribute("end");
			if (strEnd != string.Empty )
			{
				if(!shell.GetValueInteger(strEnd ,out end))
				{
					shell.ThrowError(node, strEnd, XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				end = end > table.Rows.Count ? table.Rows.Count : end;
			}
			else
			{
				end = table.Rows.Count;
			}

			StringBuilder buffer = new StringBuilder();
			// One parser is built from the inner text and reused, each row appending its expansion
			// to the same buffer.
			XMLSTextParse parser = new XMLSTextParse(shell.Directory, shell.GetTopShell().FilePath, text);
			for (int i = begin; i < end; i++)
			{
				parser.ParseText(table.Rows[i], buffer);
			}

			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = buffer.ToString();
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodForeach(XMLSShell shell, XmlNode node)
		{
			string var = ((XmlElement)(node)).GetAttribute("var");
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string format = ((XmlElement)(node)).GetAttribute("format");
			object obj;
			int begin = 0;
			int end = 0;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			DataTable table;
			if (obj is DataTable)
			{
				table = (DataTable)obj;
			}
			else
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			// format must name a variable already holding an XMLSTextParse object, not template
			// text.
			if (!shell.GetVar(format, out obj))
			{
				shell.ThrowError(node, format, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			XMLSTextParse parser;
			if (obj is XMLSTextParse)
			{
				parser = (XMLSTextParse)obj;
			}
			else
			{
				shell.ThrowError(node, format, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}

			string strBegin = ((XmlElement)(node)).GetAttribute("begin");
			if (strBegin != string.Empty && !shell.GetValueInteger(strBegin, out begin))
			{
				shell.ThrowError(node, strBegin, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Same begin and end rules as TagMethodFormat.
			begin = begin < 0 ? 0 : begin;
			string strEnd = ((XmlElement)(node)).GetAttribute("end");
			if (strEnd != string.Empty )
			{
				if(!shell.GetValueInteger(strEnd ,out end))
				{
					shell.ThrowError(node, strEnd, XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				end = end > table.Rows.Count ? table.Rows.Count : end;
			}
			else
			{
				end = table.Rows.Count;
			}
			StringBuilder buffer = new StringBuilder();

			Hashtable param;
			DataColumnCollection col = table.Columns;
			for(int i = begin; i < end ;i++)
			{
				// Each row gets a new Hashtable of column name to cell value, stored under var, so
				// after a non-empty loop var holds the last row.
				param = new Hashtable();
				for (int j = 0; j < col.Count; j++)
                {
					param[col[j].ColumnName] = table.Rows[i][j];
                }
				shell.VarTable[var] = param;
				// The tag node goes to the shell for each row before rendering, and param is the
				// same object stored under var, so child tags that change that map change what is
				// rendered. Error stops the loop and leaves name unset; any other result
				// continues.
				if (shell.ParseXml(node) == XMLSRun.Error)
				{
					return XMLSRun.Error;
				}
				parser.ParseText(param, buffer);
			}

			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = buffer.ToString();
			return XMLSRun.Continue;
		}
	}
}
