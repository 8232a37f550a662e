          /*
           * Runs a row tag whose "method" attribute picks one of three operations on a DataRow.
           * The row is stored in the shell's variables under the "ref" name. ParseXml sends the
           * node to the matching handler. "get" stores one column value in VarTable under "name",
           * "format" fills the element's inner text from the row and stores the result there, and
           * "out" copies columns as strings into the instance's OutMap. Each handler reports a
           * failure through ThrowError and returns XMLSRun.Error, and returns Continue otherwise.
           */
          using System;
using System.Text;
using System.Xml;
using System.Data;

namespace XMLS
{
    public class XMLSTagRow
    {
        public static XMLSRun ParseXml(XMLSShell shell, System.Xml.XmlNode node)
        {
            // A missing or unknown method attribute matches no case, so the tag is skipped and
            // Continue is returned.
            XMLSRun result = XMLSRun.Continue;
            //类型
            switch (((XmlElement)node).GetAttribute("method"))
            {
                case "get":
                    result = TagMethodGet(shell, node);
                    break;
                case "out":
                    result = TagMethodOut(shell, node);
                    break;
                case "format":
                    result = TagMethodFormat(shell, node);
                    break;
            }

            return result;
        }
        public static XMLSRun TagMethodGet(XMLSShell shell, XmlNode node)
        {
            string name = ((XmlElement)node).GetAttribute("ref");
            string key = ((XmlElement)node).GetAttribute("key");

            // The key attribute is first resolved through GetValueString, so it may come from a
            // variable rather than being a literal column name.
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            object obj;
            if (!shell.GetVar(name, out obj))
            {
                shell.ThrowError(node, name, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }

            // If the variable is not a DataRow, the cast fails, and an unknown column fails too;
            // both end in the catch and are reported as VAR_FORMAT.
            try
            {
                shell.VarTable[((XmlElement)node).GetAttribute("name")]
                    = ((DataRow)obj)[key];
            }
            catch
            {
                shell.ThrowError(node, name, XError.VAR_FORMAT);
                return XMLSRun.Error;
            }
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodFormat(XMLSShell shell, XmlNode node)
        {
            string name = ((XmlElement)node).GetAttribute("ref");
            object obj;
            if (!shell.GetVar(name, out obj))
            {
                shell.ThrowError(node, name, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }

            DataRow row;
            // Unlike get and out, the type is checked here, so a value that is not a row is
            // reported before any text is parsed.
            if ((obj is DataRow))
            {
                row = obj as DataRow;
            }
            else
            {
                shell.ThrowError(node, name, XError.VAR_FORMAT);
                return XMLSRun.Error;
            }

            StringBuilder sb = new StringBuilder();
            // The template is the element's inner text, parsed with the shell's directory and the
            // top-level shell's file path.
            XMLSTextParse xtp = new XMLSTextParse(shell.Directory, shell.GetTopShell().FilePath, node.InnerText);
            xtp.ParseText(row, sb);
            shell.VarTable[((XmlElement)node).GetAttribute("name")]
                = sb.ToString();

            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodOut(XMLSShell shell, XmlNode node)
        {
            string name = ((XmlElement)node).GetAttribute("ref");
            string key = ((XmlElement)node).GetAttribute("key");

            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            object obj;
            if (!shell.GetVar(name, out obj))
            {
                shell.ThrowError(node, name, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }

            try
            {
                DataRow row = (DataRow)obj;
                // "*" copies every column under its own name, replacing any OutMap entry with the
                // same name.
                if (key == "*")
                {
                    for (int i = 0; i < row.Table.Columns.Count; i++)
                    {
                        shell.Instance.OutMap[row.Table.Columns[i].ColumnName] =
                            Convert.ToString(row[i]);
                    }
                } 
                else
                {
                    // Otherwise key is a comma-separated list of columns, e.g. "id,name" writes
                    // OutMap["id"] and OutMap["name"]; pieces are not trimmed, so spaces become
                    // part of the name.
                    string[] key_arr = key.Split(',');
                    for (int i = 0; i < key_arr.Length; i++)
                    {
                        shell.Instance.OutMap[key_arr[i]] = Convert.ToString(row[key_arr[i]]);
                    }
                }
            }
            catch
            {
                shell.ThrowError(node, name, XError.VAR_FORMAT);
                return XMLSRun.Error;
            }
            return XMLSRun.Continue;
        }
    }
}
