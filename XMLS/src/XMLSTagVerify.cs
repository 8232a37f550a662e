/*
 * Runs the form-validation tags of an XMLS script. ParseXml picks a check from the node's "method"
 * attribute. Each check reads a variable through the shell, and if the variable is missing it
 * reports VAR_NOT_EXISTS and returns Error. When a check fails, the node's child nodes run if it
 * has any; otherwise ThrowVerifyString writes a message from a resource map. A passing check
 * returns Continue so the script goes on.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;

namespace XMLS
{
	/// <summary>
	/// 窗体验证标签
	/// </summary>
	public class XMLSTagVerify
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			string method = ((XmlElement)node).GetAttribute("method");
			// Method names are matched exactly; an unknown or absent method is not an error and
			// simply lets the script continue.
			switch (method)
			{
				case "empty":
					return TagMethodEmpty(shell, node);
				case "null":
					return TagMethodNull(shell, node);
				case "nullOrEmpty":
					return TagMethodNullOrEmpty(shell, node);
				case "notDate":
					return TagMethodNotDate(shell, node);
				case "notNum":
					return TagMethodNotNumeric(shell, node);
				case "notSize":
					return TagMethodMaxLength(shell, node);
				case "notMatch":
					return TagMethodNotMatch(shell,node);
				case "verify":
					return TagMethodNotField(shell, node);
				default:
					return XMLSRun.Continue;
			}
		}

		/// <summary>
		/// Writes the message stored under key (for example "notSize") into the output buffer, with
		/// the TITLE placeholder set to title, and returns End to stop the script.
		/// </summary>
		public static XMLSRun ThrowVerifyString(XMLSShell shell, XmlNode node, string key, string title)
		{
			string configPath;
			// The map file is the node's src plus ".config" when the node has one; otherwise it is
			// the resource.map.config under the shell's directory, or the site-level one if that
			// file does not exist.
			if(!shell.GetNodeSrc(node,out configPath))
			{
				configPath = XMLSFile.GetShellFilePath(shell.Directory,@"\data\resource.map.config");
				if (!File.Exists(configPath))
				{
					configPath =  XMLSFile.GetMapPath(@"\data\resource.map.config");
				}
			}
			else
			{
				configPath += ".config";
			}
			string text = XMLSMapFile.GetKeyValue(configPath, key);
			// With no message for the key, the title goes to shell.Error with code 2 instead.
			if (text != null)
			{
				Hashtable table = new Hashtable();
				XMLSTextParse parse = new XMLSTextParse(shell.Directory, shell.GetTopShell().FilePath, text);
				table.Add("TITLE",title);
				parse.ParseText(table, shell.Instance.OutBuffer);
			}
			else
			{
				return shell.Error(node, title, 2);
			}
			return XMLSRun.End;
		}

		public static XMLSRun TagMethodNotMatch(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			string pattern = ((XmlElement)node).GetAttribute("pattern");
			// The data attribute must name a variable, but pattern goes through GetValueString, so
			// it may be a literal expression rather than a variable name.
			if (!shell.GetVarString(data, out data))
			{
				shell.ThrowError(node, "data:" + ((XmlElement)node).GetAttribute("data"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!shell.GetValueString(pattern, out pattern))
			{
				shell.ThrowError(node, "pattern:" + ((XmlElement)node).GetAttribute("pattern"), XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if (!Regex.IsMatch(data, pattern))
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "notMatch", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodEmpty(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			string text;
			if (!shell.GetVarString(data,out text))
			{
				shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Only an empty string fails here; the variable must exist and resolve as a string.
			if (text == string.Empty)
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "empty", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodMaxLength(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			string sizeText = ((XmlElement)node).GetAttribute("size");
			string text;
			if (!shell.GetVarString(data,out text))
			{
				shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			int size;
			if(!shell.GetValueInteger(sizeText,out size))
			{
				shell.ThrowError(node, sizeText, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Fails only when longer than size: with size 5, "abcde" passes and "abcdef" fails.
			if (text.Length > size)
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "notSize", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodNull(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			object value;
			if (!shell.GetVar(data,out value))
			{
				shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// Unlike the empty check, this one fails only on a null value, so an empty string
			// passes.
			if (value == null)
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "null", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodNullOrEmpty(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			object value;
			if (!shell.GetVar(data,out value))
			{
				shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// A non-null value is tested through its ToString(), so any object whose text is empty
			// also fails.
			if ((value == null) || (value.ToString() == string.Empty))
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "nullOrEmpty", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodNotNumeric(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			object value;
			if (!shell.GetVar(data,out value))
			{
				shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if ((value == null) || !IsNumeric(value.ToString()))
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "notNum", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodNotDate(XMLSShell shell, XmlNode node)
		{
			string data = ((XmlElement)node).GetAttribute("data");
			object value;
			if (!shell.GetVar(data,out value))
			{
				shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if ((value == null) || !IsDateTime(value.ToString()))
			{
				if (node.HasChildNodes)
					return shell.ParseXml(node);
				return ThrowVerifyString(shell, node, "notDate", ((XmlElement)node).GetAttribute("title"));
			}
			return XMLSRun.Continue;
		}

		/// <summary>
		/// 按验证规则验证数据字段
		/// </summary>
		public static XMLSRun TagMethodNotField(XMLSShell shell, XmlNode node)
		{
			// data names a Hashtable of field name to value; var names the variable that receives
			// the failing field's key; verify names the XMLSVerify object holding the field rules.
			string source = ((XmlElement)node).GetAttribute("data");
			string var = ((XmlElement)node).GetAttribute("var");
			string verify = ((XmlElement)node).GetAttribute("verify");

			// 获取验证的数据源
			object obj;
			if (!shell.GetVar(source, out obj)) {
				shell.ThrowError(node, "ref:" + source, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			Hashtable table;
			if (obj is Hashtable) {
				table = (Hashtable)obj;
			} else {
				return shell.Error(node, "ref:" + source, XError.VAR_FORMAT);
			}

			// 获取验证字段规则
			if (verify != string.Empty) {
				if (!shell.GetVar(verify, out obj)) {
					shell.ThrowError(node, "verify:" + verify, XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
			}
			XMLSVerify verifyXml = obj as XMLSVerify;
			if (verifyXml == null) {
				return shell.Error(node, "verify:" + verify, XError.VAR_FORMAT);
			}

			// Stops at the first failing field, so only one field is reported per call; which one
			// comes first follows the Hashtable's enumeration order. Fields with no rule are
			// skipped.
			foreach (DictionaryEntry fieldItem in table) {
				VerifyField vf = verifyXml.GetVerifyField(fieldItem.Key.ToString());
				if (vf != null) {
					// 为空的验证
					if ((!vf.Empty) && ((fieldItem.Value == null) || (fieldItem.Value.ToString() == string.Empty))) {
						if (node.HasChildNodes) {
							// The failing field's key is stored before the children run, so they
							// can read which field failed.
							shell.VarTable[var] = fieldItem.Key;
							return shell.ParseXml(node);
						}
						return ThrowVerifyString(shell, node, "empty", vf.Name);
					}
					// An empty value that the rule allows needs no type check.
					if ((fieldItem.Value == null) || (fieldItem.Value.ToString() == string.Empty)) {
						continue;
					}
					// 三种类型的验证
					switch (vf.Type) {
						case VerifyType.Text:		// 文本
							// A Size of 0 means no length limit for the field.
							if ((fieldItem.Value != null) && (vf.Size != 0) && (fieldItem.Value.ToString().Length > vf.Size)) {
								if (node.HasChildNodes) {
									shell.VarTable[var] = fieldItem.Key;
									return shell.ParseXml(node);
								}
								return ThrowVerifyString(shell, node, "notSize", vf.Name);
							}
							break;
						case VerifyType.Num:		// 数字
							if ((fieldItem.Value == null) || !IsNumeric(fieldItem.Value.ToString())) {
								if (node.HasChildNodes) {
									shell.VarTable[var] = fieldItem.Key;
									return shell.ParseXml(node);
								}
								return ThrowVerifyString(shell, node, "notNum", vf.Name);
							}
							break;
						case VerifyType.Date:	// 日期时间型
							if ((fieldItem.Value == null) || !IsDateTime(fieldItem.Value.ToString())) {
								if (node.HasChildNodes) {
									shell.VarTable[var] = fieldItem.Key;
									return shell.ParseXml(node);
								}
								return ThrowVerifyString(shell, node, "notDate", vf.Name);
							}
							break;
					}
				}
			}

			return XMLSRun.Continue;
		}

		/// <summary>
		/// 验证是否为数字
		/// </summary>
		internal static bool IsNumeric(string str)
		{
			// Accepts an optional leading minus, digits, then an optional dot and more digits:
			// "-12", "3." and "3.25" pass, while "+1", ".5" and "1e3" fail.
			Regex objNotNumberPattern = new Regex("^[-]?\\d+[.]?\\d*$");
			return objNotNumberPattern.IsMatch(str);
		}

		/// <summary>
		/// 验证是否为时间日期型
		/// </summary>
		public static bool IsDateTime(string strValue)
		{
			if (strValue == null)
				return false;

			// Accepts a year from 1000 to 2999, optionally followed by a month, then a day, then
			// an hh:mm:ss time with optional milliseconds, using "-" or "/" as the date separator.
			string yPattern = "^[1-2]{1}[0-9]{3}((-|\\/){1}(([0]?[1-9]{1})|(1[0-2]{1}))((-|\\/){1}((([0]?[1-9]{1})|([1-2]{1}[0-9]{1})|(3[0-1]{1})))( (([0-1]{1}[0-9]{1})|2[0-3]{1}):([0-5]{1}[0-9]{1}):([0-5]{1}[0-9]{1})(\\.[0-9]{3})?)?)?)?$";

			//如果是日期型则进一步判断大月、小月
			if (Regex.IsMatch(strValue, yPattern)) {
				int sp1 = -1, sp2 = -1, sp3 = -1;
				// sp1 and sp2 are the two date separators, looked up as "-" first and "/"
				// otherwise; sp3 is the first colon of the time.
				if (-1 != (sp1 = strValue.IndexOf("-"))) {
					sp2 = strValue.IndexOf("-", sp1 + 1);
					sp3 = strValue.IndexOf(":");
				} else {
					sp1 = strValue.IndexOf("/");
					sp2 = strValue.IndexOf("/", sp1 + 1);
					sp3 = strValue.IndexOf(":");
				}
				// A year alone or a year and month has no second separator and is accepted once
				// the pattern matches.
				if (-1 == sp2) {
					//只有年月的格式，则认为是格式正确
					return true;
				}
				if (-1 == sp3) {
					// Without a time, setting sp3 to Length + 3 makes the day length below equal
					// the rest of the string.
					sp3 = strValue.Length + 3;
				}

				int year  = Convert.ToInt32(strValue.Substring(0,sp1));
				int month = Convert.ToInt32(strValue.Substring(sp1 + 1, sp2 - sp1 - 1));
				// The day ends three characters before the first colon (space plus two hour
				// digits). For "2023-02-29 10:00:00", sp2 = 7 and sp3 = 13, so the day is
				// Substring(8, 2) = "29".
				int day   = Convert.ToInt32(strValue.Substring(sp2 + 1, sp3 - sp2 - 4));

				// Months 1, 3, 5, 7, 8, 10 and 12 allow 31 days; the other months except February
				// allow 30. For "2024/4/31", sp3 = 12, the day is "31" and month 4 rejects it.
				if (month < 8 && 1 == month % 2 || month >= 8 && month % 2 == 0) {
					if (day < 32)
						return true;
				} else {
					if (month != 2) {
						if (day < 31)
							return true;
					} else {
						// A leap year is divisible by 400, or by 4 but not by 100: 2000 and 2024
						// allow February 29, 1900 and 2023 do not.
						if (year % 400 == 0 || year % 4 == 0 && 0 < year % 100) {
							if (day < 30)
								return true;
						} else {
							if (day < 29)
								return true;
						}
					}
				}
			}
			return false;
		}
	}
}
