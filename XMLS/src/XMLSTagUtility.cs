/*
 * Carries out one script element whose method attribute selects encryption, decryption, loading of
 * an XML table or saving of one. Each handler reads attributes of the node, resolves them through
 * the shell, calls XMLSSecurity or XMLSXmlTable, and stores the outcome in shell.VarTable under
 * the node's name attribute. Problems are reported to the shell and answered with XMLSRun.Error so
 * the caller can stop. Success answers XMLSRun.Continue.
 */
using System;
using System.Xml;
using System.Data;

namespace XMLS
{
	/// <summary>
	/// Script tags that reach XMLSSecurity and XMLSXmlTable, picked by the method attribute.
	/// </summary>
	public class XMLSTagUtility
	{
		/// <summary>
		/// The node must be an XmlElement or the cast throws. A method attribute that is missing or
		/// unknown does nothing and lets the script continue.
		/// </summary>
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			string method = ((XmlElement)(node)).GetAttribute("method");
			switch (method)
			{
				case "encrypt":
					return TagMethodEncrypt(shell, node);
				case "decrypt":
					return TagMethodDecrypt(shell, node);
				case "loadTable":
					return TagMethodLoadTable(shell, node);
				case "saveTable":
					return TagMethodSaveTable(shell, node);
				default:
					return XMLSRun.Continue;
			}
		}

		public static XMLSRun TagMethodEncrypt(XMLSShell shell, XmlNode node)
		{
			string value, key;
			// GetValueAndKey has already reported the problem, so only Error is returned here.
			if (!GetValueAndKey(shell, node, out value, out key))
			{
				return XMLSRun.Error;
			}
			return SetResult(shell, node, XMLSSecurity.EncryptDES(value, key));
		}

		public static XMLSRun TagMethodDecrypt(XMLSShell shell, XmlNode node)
		{
			string value, key;
			if (!GetValueAndKey(shell, node, out value, out key))
			{
				return XMLSRun.Error;
			}
			return SetResult(shell, node, XMLSSecurity.DecryptDES(value, key));
		}

		/// <summary>
		/// XMLSSecurity gives null when the key or the data can't be used; that is error 4.
		/// </summary>
		private static XMLSRun SetResult(XMLSShell shell, XmlNode node, string result)
		{
			if (result == null)
			{
				// The message quotes the raw attribute text, not the resolved value and key.
				// Whatever shell.Error returns becomes this tag's result.
				return shell.Error(node, "value:" + ((XmlElement)(node)).GetAttribute("value") + " key:" + ((XmlElement)(node)).GetAttribute("key"), XError.VAR_BAD);
			}
			// Overwrites any variable already held under that name.
			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = result;
			return XMLSRun.Continue;
		}

		private static bool GetValueAndKey(XMLSShell shell, XmlNode node, out string value, out string key)
		{
			key = null;
			value = ((XmlElement)(node)).GetAttribute("value");
			// The value is resolved before the key. If it fails, the key is never read and stays
			// null.
			if (!shell.GetValueString(value, out value))
			{
				shell.ThrowError(node, "value:" + ((XmlElement)(node)).GetAttribute("value"), XError.VAR_NOT_EXISTS);
				return false;
			}
			key = ((XmlElement)(node)).GetAttribute("key");
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, "key:" + ((XmlElement)(node)).GetAttribute("key"), XError.VAR_NOT_EXISTS);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the XML table file src plus ".config" into a DataTable.
		/// </summary>
		public static XMLSRun TagMethodLoadTable(XMLSShell shell, XmlNode node)
		{
			string src;
			if (!shell.GetNodeSrc(node, out src))
			{
				shell.ThrowError(node, "src:" + ((XmlElement)(node)).GetAttribute("src"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// ".config" is always appended, so a src that resolves to data/users reads
			// data/users.config.
			DataTable table = XMLSXmlTable.LoadXmlTable(src + ".config");
			if (table == null)
			{
				shell.ThrowError(node, "src:" + ((XmlElement)(node)).GetAttribute("src"), 2);
				return XMLSRun.Error;
			}
			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = table;
			return XMLSRun.Continue;
		}

		/// <summary>
		/// Writes the rows of a DataTable variable into the XML table file src plus ".config".
		/// </summary>
		public static XMLSRun TagMethodSaveTable(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			object obj;
			// The variable must exist and hold a DataTable. Both are checked before src is
			// resolved, so a bad ref is reported even when src is also bad.
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!(obj is DataTable))
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			string src;
			if (!shell.GetNodeSrc(node, out src))
			{
				shell.ThrowError(node, "src:" + ((XmlElement)(node)).GetAttribute("src"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Whether the write worked is kept only in the variable given by name. The tag returns
			// Continue either way, and without a name the outcome is dropped.
			bool saved = XMLSXmlTable.UpdateXmlTable(src + ".config", (DataTable)obj);
			string name = ((XmlElement)(node)).GetAttribute("name");
			if (name != string.Empty)
			{
				shell.VarTable[name] = saved;
			}
			return XMLSRun.Continue;
		}
	}
}
