/*
 * Creates or overwrites a shell variable from a var tag. The source is the variable named by ref,
 * or the tag's inner text when ref is empty. The type attribute picks how the source is converted
 * before it is stored under name.
 */
using System;
using System.Xml;


namespace XMLS
{
	/// <summary>
	/// XMLSTagVar 的摘要描述。
	/// <var name='aa' ref='bb' type="XXX" />
	/// 在XML樹移動時，找到此Tag後會建構一變數名稱為 'aa' 的變數，將
	/// 變數名稱為 'bb' 的值指到 'aa' 的位址.
	/// </summary>
	public class XMLSTagVar
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			string refName=((XmlElement)node).GetAttribute("ref");
			string newName=((XmlElement)node).GetAttribute("name");

			object refObj;

			if(refName=="")
			{
				refObj=node.InnerText;
			}
			else
			{
				if(!shell.GetVar(refName,out refObj))
				{
					shell.ThrowError(node,refName,XError.VAR_NOT_EXISTS);
					return XMLSRun.Error;
				}
			}

			// An empty or unknown type stores the value as a string; a failed integer, datetime,
			// double or verify conversion reports VAR_BAD.
			switch(((XmlElement)node).GetAttribute("type"))
			{
				case "string":
					shell.VarTable[newName]=Convert.ToString(refObj);
					break;
				case "integer":
					try
					{
						shell.VarTable[newName]=Convert.ToInt32(refObj);
					}
					catch
					{
						return shell.Error(node,refName,XError.VAR_BAD);
					}
					break;
				case "datetime":
					try
					{
						shell.VarTable[newName]=Convert.ToDateTime(refObj);
					}
					catch
					{
						return shell.Error(node,refName,XError.VAR_BAD);
					}
					break;
				case "double":
					try
					{
						shell.VarTable[newName]=Convert.ToDouble(refObj);
					}
					catch
					{
						return shell.Error(node,refName,XError.VAR_BAD);
					}
					break;
				case "verify":
					try
					{
						shell.VarTable[newName]=new XMLSVerify(Convert.ToString(refObj));
					}
					catch
					{
						shell.ThrowError(node,"verify:"+refName,XError.VAR_BAD);
						return XMLSRun.Error;
					}
					break;
				case "format":
					// A format variable holds a built template that string tags accept through
					// their format attribute.
					shell.VarTable[newName]=new XMLSTextParse(shell.Directory,shell.GetTopShell().FilePath,Convert.ToString(refObj));
					break;
				default:
					shell.VarTable[newName]=Convert.ToString(refObj);
					break;
			}
			
			return XMLSRun.Continue;
		}
	}
}
