/*
 * Runs a counted loop over a for tag's children. The value, compare and step attributes are
 * resolved to integers, and then the shell parses the body once per pass, with the counter stored
 * in the shell's variable table under the var name. The method attribute picks the comparison that
 * keeps the loop going.
 */
using System.Xml;

namespace XMLS
{
	/// <summary>
	/// XMLSTagFor 的摘要描述。
	/// <for method="equal" var="i" value="0" compare="@rs.Count" step="10">
	/// ....
	/// <break>
	/// ....
	/// </for>
	/// </summary>
	public class XMLSTagFor
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			string method=((XmlElement)node).GetAttribute("method");
			string varName=((XmlElement)node).GetAttribute("var");
			string value=((XmlElement)node).GetAttribute("value");

			string compare=((XmlElement)node).GetAttribute("compare");
			string step=((XmlElement)node).GetAttribute("step");

			// Attributes are resolved in the order compare, step, value; the first one that fails
			// reports an error and stops the tag.
			int compareInt;
			if(!shell.GetValueInteger(compare,out compareInt))
			{
				shell.ThrowError(node,compare,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			int stepInt;
			if(!shell.GetValueInteger(step,out stepInt))
			{
				shell.ThrowError(node,step,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			int valueInt;
			if(!shell.GetValueInteger(value,out valueInt))
			{
				shell.ThrowError(node,value,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			XMLSRun r;
			int forVar;
			// An unknown method runs no passes, and the tag returns Continue.
			switch(method)
			{
				case "equal":
					for(int i=valueInt;i==compareInt;i+=stepInt)
					{
						shell.VarTable[varName]=i;
						r =shell.ParseXml(node);
						// Break ends only this loop, which then returns Continue; any result other
						// than Continue is passed up unchanged.
						if(r==XMLSRun.Break)break;
						if(r!=XMLSRun.Continue)return r;
						// Reading the counter back lets the body move it. With less, value 0,
						// compare 25 and step 10, a body that sets the var to 22 on the second
						// pass ends the loop, since 22+10=32 fails the test. The body must leave
						// an int there, or the cast throws.
						forVar=(int)shell.VarTable[varName];
						if(i!=forVar) i=forVar;
					}
					break;
				case "notEqual":
					for(int i=valueInt;i!=compareInt;i+=stepInt)
					{
						shell.VarTable[varName]=i;
						r =shell.ParseXml(node);
						if(r==XMLSRun.Break)break;
						if(r!=XMLSRun.Continue)return r;
						forVar=(int)shell.VarTable[varName];
						if(i!=forVar) i=forVar;
					}
					break;
				case "less":
					for(int i=valueInt;i<compareInt;i+=stepInt)
					{
						shell.VarTable[varName]=i;
						r =shell.ParseXml(node);
						if(r==XMLSRun.Break)break;
						if(r!=XMLSRun.Continue)return r;
						forVar=(int)shell.VarTable[varName];
						if(i!=forVar) i=forVar;
					}
					break;
				case "lessEqual":
					for(int i=valueInt;i<=compareInt;i+=stepInt)
					{
						shell.VarTable[varName]=i;
						r =shell.ParseXml(node);
						if(r==XMLSRun.Break)break;
						if(r!=XMLSRun.Continue)return r;
						forVar=(int)shell.VarTable[varName];
						if(i!=forVar) i=forVar;
					}
					break;
				// Counting down needs a negative step: value 10, compare 0 and step -5 give passes
				// at 10 and 5.
				case "gerater":
					for(int i=valueInt;i>compareInt;i+=stepInt)
					{
						shell.VarTable[varName]=i;
						r =shell.ParseXml(node);
						if(r==XMLSRun.Break)break;
						if(r!=XMLSRun.Continue)return r;
						forVar=(int)shell.VarTable[varName];
						if(i!=forVar) i=forVar;
					}
					break;
				case "geraterEqual":
					for(int i=valueInt;i>=compareInt;i+=stepInt)
					{
						shell.VarTable[varName]=i;
						r =shell.ParseXml(node);
						if(r==XMLSRun.Break)break;
						if(r!=XMLSRun.Continue)return r;
						forVar=(int)shell.VarTable[varName];
						if(i!=forVar) i=forVar;
					}
					break;
			}
			return XMLSRun.Continue;
		}
	}
}
