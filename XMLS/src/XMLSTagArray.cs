/*
 * Dispatches an array tag to one of seven handlers chosen by its method attribute, and each
 * handler works on ArrayList values kept in the shell's variable table. Most handlers follow the
 * same order: read attributes, resolve the index, list and value through the shell, and report any
 * lookup failure as VAR_NOT_EXISTS before touching the list. The list operation itself runs in a
 * try block, so a wrong variable type or a bad index is reported as VAR_FORMAT. Results go back to
 * the script through shell.VarTable under the name attribute, and the return value only tells the
 * caller to continue or stop.
 */
using System.Collections;
using XMLS;
using System.Xml;
using System.Data;

namespace XMLS
{
	/// <summary>
	/// Script tags that work on ArrayList variables, picked by the method attribute.
	/// </summary>
	public class XMLSTagArray
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			// The cast sits outside any try block, so the node must be an XmlElement or the cast
			// throws out of the dispatcher.
			string method = ((XmlElement)(node)).GetAttribute("method");
            switch (method)
            {
                case "get":
                    return TagMethodGet(shell, node);
                case "set":
                    return TagMethodSet(shell, node);
                case "add":
                    return TagMethodAdd(shell, node);
                case "remove":
                    return TagMethodRemove(shell, node);
                case "new":
                    return TagMethodNew(shell, node);
                case "clear":
                    return TagMethodClear(shell, node);
                case "count":
                    return TagMethodCount(shell, node);
                // An unknown or missing method is skipped without an error and the script carries
                // on.
                default:
                    return XMLSRun.Continue;
            }
		}

		public static XMLSRun TagMethodNew(XMLSShell shell, XmlNode node)
		{
			// Overwrites any variable that already has this name.
			shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = new ArrayList();
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodClear(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				// The "ref:" prefix tells the script author which attribute failed to resolve.
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// A variable that is not an ArrayList throws inside the try and is reported as error
			// code 3.
			try
			{
				((ArrayList)obj).Clear();
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodCount(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// If the variable is not an ArrayList, the cast throws, VAR_FORMAT is reported and the
			// name variable is left unchanged.
			try
			{
				// The count is stored as an int.
				shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((ArrayList)obj).Count;
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodAdd(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string value = ((XmlElement)(node)).GetAttribute("value");
			object obj, arr;
			if (!shell.GetVar(refValue, out arr))
			{
				shell.ThrowError(node, "ref:" + refValue ,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// The value is resolved after the list is found, so a missing list is reported first.
			if (!shell.GetValue(value, out obj))
			{
				shell.ThrowError(node, "value:" + value ,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Add appends at the end, so the new element's index is the old Count; in a list of 2
			// elements it lands at index 2.
			try
			{
				((ArrayList)arr).Add(obj);
			}
			catch
			{
				shell.ThrowError(node, refValue ,XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodRemove(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string index = ((XmlElement)(node)).GetAttribute("index");
			int i;
			// Here the index is resolved before the list, unlike add; both failures still use code
			// 1.
			if (!shell.GetValueInteger(index, out i))
			{
				shell.ThrowError(node, "index:" + index, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// RemoveAt shifts later elements down by one, so removing index 0 from [a, b, c]
			// leaves [b, c] and indexes read earlier no longer match. An out-of-range index throws
			// and is reported as VAR_FORMAT.
			try
			{
				((ArrayList)obj).RemoveAt(i);
			}
			catch
			{
				shell.ThrowError(node, refValue, XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodGet(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string index = ((XmlElement)(node)).GetAttribute("index");
			int i;
			// The index must resolve to an integer, and text that does not is reported with the
			// "index:" prefix.
			if (!shell.GetValueInteger(index, out i))
			{
				shell.ThrowError(node, "index:" + index,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object obj;
			if (!shell.GetVar(refValue, out obj))
			{
				shell.ThrowError(node, "ref:" + refValue,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				// An index outside 0..Count-1 is caught and reported as error code 3.
				shell.VarTable[((XmlElement)(node)).GetAttribute("name")] = ((ArrayList)obj)[i];
			}
			catch
			{
				shell.ThrowError(node, refValue,XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodSet(XMLSShell shell, XmlNode node)
		{
			string refValue = ((XmlElement)(node)).GetAttribute("ref");
			string index = ((XmlElement)(node)).GetAttribute("index");
			string value = ((XmlElement)(node)).GetAttribute("value");
			object obj, arr;
			int i;
			// Set resolves the index, then the list, then the value, so the first failure in that
			// order is the one reported.
			if (!shell.GetValueInteger(index, out i))
			{
				// This error message carries the raw index text without the "index:" prefix used
				// elsewhere.
				shell.ThrowError(node, index ,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!shell.GetVar(refValue, out arr))
			{
				shell.ThrowError(node, "ref:" + refValue,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!shell.GetValue(value, out obj))
			{
				shell.ThrowError(node, "value:" + value ,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// The indexer only replaces an existing slot and cannot grow the list: on a list of 3
			// elements, index 3 throws and becomes VAR_FORMAT.
			try
			{
				((ArrayList)arr)[i] = obj;
			}
			catch
			{
				shell.ThrowError(node, refValue,XError.VAR_FORMAT);
				return XMLSRun.Error;
			}
			return XMLSRun.Continue;
		}
	}
}
