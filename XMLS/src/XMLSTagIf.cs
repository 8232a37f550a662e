/*
 * Evaluates an if tag for the XMLS shell and runs the matching branch. It resolves the value and
 * compare attributes through the shell, applies the test named by method, and hands the then or
 * else child, or the tag itself, back to shell.ParseXml. A failed lookup or numeric conversion is
 * reported through ThrowError and returns XMLSRun.Error.
 */
using System;
using XMLS;
using System.Xml;
using System.Data;

namespace XMLS
{
	public class XMLSTagIf
	{
		public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
		{
			string method = ((XmlElement)(node)).GetAttribute("method");
			string value = ((XmlElement)(node)).GetAttribute("value");
			string compare = ((XmlElement)(node)).GetAttribute("compare");
			object res;
			// Both attributes are resolved before method is examined, so an unresolvable compare
			// fails the tag even for empty and notEmpty, which ignore it.
			if (!shell.GetValue(value, out res))
			{
				shell.ThrowError(node, value, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			object compRes;
			if (!shell.GetValue(compare, out compRes))
			{
				shell.ThrowError(node, compare, XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			// An unrecognised method leaves this false, so the else branch runs.
			bool bRes =false;
            switch (method)
            {
                case "empty":
                    // Convert.ToString turns null into an empty string, so null and "" both count
                    // as empty.
                    if (res == null || Convert.ToString(res) == "")
                    {
                        bRes = true;
                    }
                    break;
                case "notEmpty":
                    if (!(res == null || Convert.ToString(res) == ""))
                    {
                        bRes = true;
                    }
                    break;
                case "equal":
                    // Compared as strings: 5 and "5" are equal, but "5.0" and "5" are not.
                    if (Convert.ToString(res) == Convert.ToString(compRes))
                    {
                        bRes = true;
                    }
                    break;
                case "notEqual":
                    if (Convert.ToString(res) != Convert.ToString(compRes))
                    {
                        bRes = true;
                    }
                    break;
                case "less":
                    try
                    {
                        double a = Convert.ToDouble(res);
                        double b = Convert.ToDouble(compRes);
						if (a < b)
						{
							bRes = true;
						}
                    }
                    catch
                    {
						// A side that cannot convert stops the tag with Error, reported against
						// the value attribute's text whichever side failed.
						shell.ThrowError(node, value, 2);
						return XMLSRun.Error;
                    }
                    break;
                case "lessEqual":
					try
					{
						double a = Convert.ToDouble(res);
						double b = Convert.ToDouble(compRes);
						if (a <= b)
						{
							bRes = true;
						}
					}
					catch
					{
						shell.ThrowError(node, value, 2);
						return XMLSRun.Error;
					}
                    break;
                case "gerater":
					try
					{
						double a = Convert.ToDouble(res);
						double b = Convert.ToDouble(compRes);
						if (a > b)
						{
							bRes = true;
						}
					}
					catch
					{
						shell.ThrowError(node, value, 2);
						return XMLSRun.Error;
					}
                    break;
                case "geraterEqual":
					try
					{
						double a = Convert.ToDouble(res);
						double b = Convert.ToDouble(compRes);
						if (a >= b)
						{
							bRes = true;
						}
					}
					catch
					{
						shell.ThrowError(node, value, 2);
						return XMLSRun.Error;
					}
                    break;
            }
            // Continue is returned when the test is false and there is no else child; otherwise
            // the chosen branch's result, Error included, is passed up.
            XMLSRun result = XMLSRun.Continue;
            if (bRes)
            {
                // When there is no then child, the tag's own children run as the true branch; the
                // shell passes over an else child among them.
                XmlNode child = node.SelectSingleNode("then");
                if (child != null)
                {
                    result = shell.ParseXml(child);
                }
                else
                {
                    result = shell.ParseXml(node);
                }
            }
            else
            {
                XmlNode child = node.SelectSingleNode("else");
                if (child != null)
                {
                    result = shell.ParseXml(child);
                }
            }
            return result;
		}
	}
}
