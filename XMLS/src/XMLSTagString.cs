/*
 * Implements a string tag whose method attribute selects one operation on shell variables: filling
 * a template, searching, replacing, slicing, splitting or measuring. Each operation resolves its
 * inputs through the shell, reports a missing input with VAR_NOT_EXISTS and returns Error.
 * Otherwise it stores its result in the shell's variable table under the tag's name attribute.
 * Templates are XMLSTextParse objects, either held in a variable or built from the tag's inner
 * text.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections;


namespace XMLS
{
	/// <summary>
	/// XMLSTagString 的摘要描述。
	/// </summary>
	public class XMLSTagString
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			switch(((XmlElement)node).GetAttribute("method"))
			{
				case "append":
					return TagMethodAppend(shell,node);
				case "indexOf":
					return TagMethodIndexOf(shell,node);
				case "replace":
					return TagMethodReplace(shell,node);
				case "substring":
					return TagMethodSubstring(shell,node);
				case "split":
					return TagMethodSplit(shell,node);
				case "format":
					return TagMethodFormat(shell,node);
				case "length":
					return TagMethodLength(shell,node);
			}

			// An unknown or missing method leaves the variables untouched.
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodFormat(XMLSShell shell, XmlNode node)
		{
			string formatVar=((XmlElement)node).GetAttribute("format");

			XMLSTextParse formatText=null;
			object formatObj;

			// A format attribute must name a variable holding an XMLSTextParse, such as one made
			// by a var tag of type format; any other value gives VAR_FORMAT.
			if(formatVar!=string.Empty)
			{
				if(!shell.GetVar(formatVar,out formatObj))
				{
					shell.ThrowError(node,"format:"+formatVar,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				if(formatObj is XMLSTextParse)
				{
					formatText=(XMLSTextParse)formatObj;
				}
				else
				{
					return shell.Error(node,"format:"+formatVar,XError.VAR_FORMAT);
				}
			}
			else
			{
				// Without a format attribute, the tag's own inner text is the template, built
				// against the shell folder and the top shell's file path.
				formatText=new XMLSTextParse(shell.Directory,shell.GetTopShell().FilePath,node.InnerText);
			}

			StringBuilder buf=new StringBuilder();

			formatText.ParseText(shell,buf);
			shell.VarTable[((XmlElement)node).GetAttribute("name")]=buf.ToString();

			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodAppend(XMLSShell shell, XmlNode node)
		{
			string refVar=((XmlElement)node).GetAttribute("ref");
			string data=((XmlElement)node).GetAttribute("data");
			string formatVar=((XmlElement)node).GetAttribute("format");

			StringBuilder refBuf;
			object refTemp;
			// A ref variable seeds the output. A StringBuilder is appended to as it is; any other
			// value is copied into a fresh builder as text.
			if(refVar!=string.Empty)
			{
				if(!shell.GetVar(refVar,out refTemp))
				{
					return shell.Error(node,refVar,XError.VAR_NOT_EXISTS);
				}
				if(refTemp is StringBuilder)
				{
					refBuf=refTemp as StringBuilder;
				}
				else
				{
					refBuf=new StringBuilder();
					refBuf.Append(refTemp);
				}
			}
			else
			{
				refBuf=new StringBuilder();
			}

			XMLSTextParse formatText=null;
			if(formatVar!=string.Empty)
			{
				if(!shell.GetVar(formatVar,out refTemp))
				{
					shell.ThrowError(node,formatVar,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				if(refTemp is XMLSTextParse)
				{
					formatText=(XMLSTextParse)refTemp;
				}
				else
				{
					return shell.Error(node,formatVar,XError.VAR_FORMAT);
				}
			}
			else
			{
				formatText=new XMLSTextParse(shell.Directory,shell.GetTopShell().FilePath,node.InnerText);
			}

			// With no data attribute, the template is filled from the shell's variables. With one,
			// a Hashtable or DataRow supplies the values, and any other value is appended as text
			// without using the template.
			if(data==string.Empty)
			{
				formatText.ParseText(shell,refBuf);
			}
			else
			{
				if(!shell.GetVar(data,out refTemp))
				{
					shell.ThrowError(node,data,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
				if(refTemp is Hashtable)
				{
					Hashtable dataTable=refTemp as Hashtable;
					formatText.ParseText(dataTable,refBuf);
				}
				else if(refTemp is System.Data.DataRow)
				{
					System.Data.DataRow dataRow=refTemp as System.Data.DataRow;
					formatText.ParseText(dataRow,refBuf);
				}
				else
				{
					refBuf.Append(refTemp);
				}
			}
			
			string name=((XmlElement)node).GetAttribute("name");
			// With no name, the result is not stored.
			if(name!=string.Empty)
			{
				shell.VarTable[((XmlElement)node).GetAttribute("name")]=refBuf.ToString();
			}

			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodReplace(XMLSShell shell, XmlNode node)
		{
			string refVar=((XmlElement)node).GetAttribute("ref");
			string oldVal=((XmlElement)node).GetAttribute("oldValue");
			string newVal=((XmlElement)node).GetAttribute("newValue");

			// These inputs are resolved before the ref variable, so a bad oldValue or newValue is
			// reported first.
			if(!shell.GetValueString(oldVal,out oldVal))
			{
				shell.ThrowError(node,oldVal,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(!shell.GetValueString(newVal,out newVal))
			{
				shell.ThrowError(node,newVal,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(!shell.GetVarString(refVar,out refVar))
			{
				shell.ThrowError(node,refVar,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")]=refVar.Replace(oldVal,newVal);
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodSplit(XMLSShell shell, XmlNode node)
		{
			string refVar=((XmlElement)node).GetAttribute("ref");
			string sep=((XmlElement)node).GetAttribute("separator");

			if(!shell.GetValueString(sep,out sep))
			{
				shell.ThrowError(node,sep,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(!shell.GetVarString(refVar,out refVar))
			{
				shell.ThrowError(node,"ref:"+refVar,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			// Each character of the separator is its own delimiter: separator ",;" on "a,b;c"
			// gives an ArrayList of "a", "b" and "c". An empty separator splits on white space.
			shell.VarTable[((XmlElement)node).GetAttribute("name")]=new ArrayList(refVar.Split(sep.ToCharArray()));
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodLength(XMLSShell shell, XmlNode node)
		{
			string refVar=((XmlElement)node).GetAttribute("ref");

			if(!shell.GetVarString(refVar,out refVar))
			{
				shell.ThrowError(node,refVar,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")]=refVar.Length;
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodIndexOf(XMLSShell shell, XmlNode node)
		{
			string refVar=((XmlElement)node).GetAttribute("ref");
			string value=((XmlElement)node).GetAttribute("value");
			string startIndex=((XmlElement)node).GetAttribute("startIndex");

			// startIndex is optional and defaults to 0. The stored result is -1 when the value is
			// not found; for example, "abcabc" with value "c" from index 3 gives 5.
			int startIndexInt=0;

			if(!shell.GetValueString(value,out value))
			{
				shell.ThrowError(node,value,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			if(startIndex!=string.Empty)
				if(!shell.GetValueInteger(startIndex,out startIndexInt))
				{
					shell.ThrowError(node,startIndex,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
			if(!shell.GetVarString(refVar,out refVar))
			{
				shell.ThrowError(node,refVar,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")]=refVar.IndexOf(value,startIndexInt);
			return XMLSRun.Continue;
		}

		public static XMLSRun TagMethodSubstring(XMLSShell shell, XmlNode node)
		{
			string refVar=((XmlElement)node).GetAttribute("ref");
			string length=((XmlElement)node).GetAttribute("length");
			string startIndex=((XmlElement)node).GetAttribute("startIndex");

			// startIndex is resolved before length because the default length covers everything
			// after it: "hello" with startIndex 1 and no length gives "ello".
			int startIndexInt=0;
			if(startIndex!=string.Empty)
				if(!shell.GetValueInteger(startIndex,out startIndexInt))
				{
					shell.ThrowError(node,startIndex,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
			if(!shell.GetVarString(refVar,out refVar))
			{
				shell.ThrowError(node,refVar,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			int lengthInt;
			if(length!=string.Empty)
			{
				if(!shell.GetValueInteger(length,out lengthInt))
				{
					shell.ThrowError(node,length,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
			}
			else
			{
				lengthInt=refVar.Length-startIndexInt;
			}
			// An index or length outside the string makes Substring throw, and that is turned into
			// a VAR_FORMAT error instead of escaping.
			try
			{
				shell.VarTable[((XmlElement)node).GetAttribute("name")]=refVar.Substring(startIndexInt,lengthInt);
			}
			catch
			{
				return shell.Error(node,refVar,XError.VAR_FORMAT);
			}
				
			return XMLSRun.Continue;
		}


	}
}
