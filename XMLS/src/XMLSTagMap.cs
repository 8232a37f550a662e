/*
 * Handles the map tag, whose method attribute picks one handler for Hashtable variables held in
 * the shell's VarTable. Most handlers resolve the ref attribute with GetVar and, where used, the
 * key attribute with GetValueString, report failures through ThrowError with XMLSRun.Error, and on
 * success store a result under the name attribute and return Continue. load and save move a map to
 * and from an XML file, format renders text against a map, and out copies entries into the shell
 * instance's OutMap.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using XMLS;
using System.Xml;
using System.Data;
using System.IO;
using System.Data.SqlClient;

namespace XMLS
{
	public class XMLSTagMap
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{

			string method = ((XmlElement)(node)).GetAttribute("method");
            // A missing or unknown method is not an error; the tag is simply skipped.
            switch (method)
            {
                case "get":
                    return TagMethodGet(shell, node);
                case "set":
                    return TagMethodSet(shell, node);
                case "remove":
                    return TagMethodRemove(shell, node);
                case "format":
                    return TagMethodFormat(shell, node);
                case "new":
                    return TagMethodNew(shell, node);
                case "out":
                    return TagMethodOut(shell, node);
                case "clear":
                    return TagMethodClear(shell, node);
                case "getKeys":
                    return TagMethodGetKeys(shell, node);
                case "load":
                    return TagMethodLoad(shell, node);
                case "save":
                    return TagMethodSave(shell, node);
                case "count":
                    return TagMethodCount(shell, node);
                default:
                    return XMLSRun.Continue;
            }
		}

		public static XMLSRun TagMethodLoad(XMLSShell shell, XmlNode node)
		{
			string src ;
			if (shell.GetNodeSrc(node,out src))
			{
				Hashtable map = new Hashtable();
				try
				{
					// Reads the src path with ".config" appended, the same path TagMethodSave
					// writes; each item element's name attribute becomes a key and its text the
					// string value, so <item name="a">1</item> gives a mapped to "1".
					using (XmlReader reader = XmlReader.Create(src + ".config"))
					{
						reader.MoveToContent();
						if (reader.ReadToDescendant("item"))
						{
							do
							{
								// Hashtable.Add throws on a repeated or missing name; the catch
								// below turns that, or any read failure, into an error carrying
								// the exception message.
								map.Add(reader.GetAttribute("name"),reader.ReadString());
							} while (reader.ReadToNextSibling("item"));
						}
					}
					// The variable is assigned only after the whole file is read, so a failed load
					// leaves any earlier value under name untouched.
					shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = map;
				}
				catch (Exception e)
				{
					shell.ThrowError(node,e.Message,0);
					return XMLSRun.Error;
				}
			}
			else
			{
				shell.ThrowError(node, "src:" + ((XmlElement)(node)).GetAttribute("src"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodSave(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable map;
			if (obj is Hashtable)
			{
				map = obj as Hashtable;
			}
			else
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			string src;
			if (shell.GetNodeSrc(node, out src))
			{
				// Writes a map root with one item per entry, the layout TagMethodLoad reads back;
				// Hashtable enumeration order is not insertion order, so item order in the file
				// can differ from how entries were added.
				XmlTextWriter w = new XmlTextWriter(src + ".config",null);
				try
				{
					w.Formatting = Formatting.Indented;
					w.Indentation = 4;
					w.WriteStartDocument();
					w.WriteStartElement("map");
					foreach (DictionaryEntry en  in map)
					{
						w.WriteStartElement("item");
						w.WriteAttributeString("name", en.Key.ToString());
						// Values are written as strings, so non-string values come back from load
						// as strings, and a null value as an empty one.
						w.WriteString(Convert.ToString(en.Value));
						w.WriteEndElement();
					}
					w.WriteEndElement();
					w.Flush();
				}
				finally
				{
					// Close runs even when writing throws, releasing the file.
					w.Close();
				}
			}
			else
			{
				shell.ThrowError(node, "src:" + ((XmlElement)(node)).GetAttribute("src"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodNew(XMLSShell shell, XmlNode node)
		{
			// Replaces any existing variable of that name with an empty map; ref and key are not
			// read.
			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = new Hashtable();
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodGet(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			// key goes through the shell's GetValueString before ref is looked up; a failure there
			// is reported with the raw key attribute.
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, ((XmlElement)(node)).GetAttribute("key"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				// A missing key stores null rather than failing; a ref that is not a Hashtable
				// fails the cast and is reported as VAR_FORMAT.
				shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((Hashtable)obj)[key];
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodSet(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			string value = ((XmlElement)(node)).GetAttribute("value");
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, "key:" + ((XmlElement)(node)).GetAttribute("key"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable hash;
			if (obj is Hashtable)
			{
				hash = obj as Hashtable;
			}
			else
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			// A non-empty value attribute is resolved and stored with its own type; without one,
			// the tag's inner text is expanded by XMLSTextParse and stored as a string. Either way
			// the indexer adds the key or overwrites it.
			if (value != string.Empty)
			{
				if (!shell.GetValue(value, out obj))
				{
					shell.ThrowError(node, "value:" + value, XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				hash[key] = obj;
			}
			else
			{
				StringBuilder buffer = new StringBuilder();
				string text = node.InnerText;				
				XMLSTextParse.ParseText(shell, ref text,buffer);
				hash[key] = buffer.ToString();
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodRemove(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, ((XmlElement)(node)).GetAttribute("key"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Removing a key that is absent does nothing; only a failed cast or a null map reaches
			// the catch.
			try
			{
				((Hashtable)obj).Remove( key);
			}
			catch
			{
				shell.ThrowError(node, refValue,XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodClear(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, ((XmlElement)(node)).GetAttribute("key"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// The referenced Hashtable is emptied in place instead of the variable being replaced.
			try
			{
				((Hashtable)obj).Clear();
			}
			catch
			{
				shell.ThrowError(node, refValue,XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		/// <summary>
		/// Stores the number of entries in the map.
		/// </summary>
		public static XMLSRun TagMethodCount(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, ((XmlElement)(node)).GetAttribute("key"),XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object tab;
			if (!shell.GetVar(refValue, out tab))
			{
				shell.ThrowError(node, refValue,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				// Stored as an int; a ref that is not a Hashtable fails the cast and reports
				// VAR_FORMAT.
				shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((Hashtable)tab).Count;
			}
			catch
			{
				shell.ThrowError(node, refValue,XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodFormat(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable table;
			if (obj is Hashtable)
			{
				table = obj as Hashtable;
			}
			else
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			StringBuilder buffer = new StringBuilder();
			// A fresh parser is built from the tag's inner text with the shell's directory and the
			// top shell's file path, then rendered once against the whole map.
			XMLSTextParse parse = new XMLSTextParse(shell.Directory, shell.GetTopShell().FilePath, node.InnerText);
			parse.ParseText(table, buffer);
			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = buffer.ToString();
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodOut(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string key = ((XmlElement)(node)).GetAttribute("key");
			if (!shell.GetValueString(key, out key))
			{
				shell.ThrowError(node, ((XmlElement)(node)).GetAttribute("key"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object tab;
			if (!shell.GetVar(refValue, out tab))
			{
				shell.ThrowError(node, refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable table;
			try
			{
				table = (Hashtable)tab;
				// "*" copies every entry; values pass through Convert.ToString, so null entries
				// become empty strings.
				if (key == "*")
				{
					foreach (DictionaryEntry item in table)
					{
						 shell.Instance.OutMap[item.Key.ToString()] = Convert.ToString(item.Value);
					}
					return XMLSRun.Continue;
				}
				// Otherwise key is a comma list with no trimming: "a,b" on map {a:1} sets OutMap a
				// to "1" and b to "", while "a, b" would look up " b". Existing OutMap entries
				// with those names are overwritten.
				string[] keys = key.Split( new char[]{','});
				for (int i = 0; i < keys.Length; i++)
				{
					shell.Instance.OutMap[keys[i]] = Convert.ToString(table[keys[i]]);
				}
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodGetKeys(XMLSShell shell, XmlNode node)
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
				Hashtable hash = (Hashtable)obj;
				// Keys are copied into a new ArrayList, so later changes to the map do not alter
				// it; their order follows the Hashtable, not insertion.
				shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = new ArrayList(hash.Keys) ;
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}
	}
}
