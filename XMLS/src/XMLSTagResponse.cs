/*
 * Turns response-tag nodes of an XMLS script into output: text for the shared output buffer, named
 * fragments in the output map, response headers, redirects and calls into included scripts.
 * ParseXml dispatches on the method attribute and ignores unknown methods. Text comes from a value
 * attribute, a src file or the node's inner text, and the latter two are expanded by
 * XMLSTextParse. write appends the text to shell.Instance.OutBuffer, out stores it in
 * shell.Instance.OutMap under a key, and put stores it in a script variable.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Text;

namespace XMLS
{
    public class XMLSTagResponse
    {
        public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
        {
            switch (((XmlElement)node).GetAttribute("method"))
            {
                case "write": return TagMethodWrite(shell, node);
                case "out": return TagMethodOut(shell, node);
                case "include": return TagMethodInclude(shell, node);
                case "redirect": return TagMethodRedirect(shell, node);
                case "content": return TagMethodContent(shell, node);
                case "put": return TagMethodPut(shell, node);
            }
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodInclude(XMLSShell shell, XmlNode node)
        {
            string file;
            string dir;

            if (shell.GetNodeSrc(node, out file, out dir))
            {
                // ".config" is appended to the resolved src, so the attribute names the include
                // without its extension. The include is loaded before the call attribute is
                // examined.
                shell.LoadIncludeXml(file + ".config", dir);
            } else {
                shell.ThrowError(node, file, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            
            string call = ((XmlElement)node).GetAttribute("call");
            if (call == string.Empty)
            {
                return XMLSRun.Continue;
            }

            XMLSFunc func;
            // An unknown function name is reported with error code 2.
            if (!shell.Instance.Function.TryGetValue(call, out func))
            {
                shell.ThrowError(node, "call:" + call, 2);
                return XMLSRun.Error;
            }

            string varName = string.Empty;
            object obj;
            XMLSShell func_shell;
            // A Sub runs in a shell built from the caller's shell. A Function runs in a new shell
            // made from the same instance and directory, with FilePath taken from the function
            // definition.
            if (func.Type == XMLSFuncType.Sub)
            {
                func_shell = new XMLSShell(shell);
            }
            else
            {
                func_shell = new XMLSShell(shell.Instance, shell.Directory);
                func_shell.FilePath = func.FilePath;
            }

            // Each attribute other than method, src, call and name is an argument. Its value is
            // resolved in the caller with GetVar and stored in the callee's VarTable under the
            // attribute's name. For call="sum" a="x" name="r", the callee sees a set to the
            // caller's x, and the result lands in r.
            foreach(XmlAttribute attr in node.Attributes)
            {
                switch (attr.Name)
                {
                    case "method":
                    case "src":
                    case "call":
                        break;
                    case "name":
                        varName = attr.Value;
                        break;
                    default:
                        if (shell.GetVar(attr.Value, out obj))
                        {
                            func_shell.VarTable[attr.Name] = obj;
                        }
                        else
                        {
                            shell.ThrowError(node, attr.Name + ":" + attr.Value, XError.VAR_NOT_EXISTS);
                            return XMLSRun.Error;
                        }
                        break;
                }
            }

            XMLSRun result = func_shell.ParseXml(func.Node);
            // A Function returns its result through a variable named after the function. If it
            // never set that variable, the caller's variable is left untouched. Without a name
            // attribute, the result is stored under the empty-string key.
            if (func.Type == XMLSFuncType.Function && func_shell.VarTable.TryGetValue(func.Name, out obj))
            {
                shell.VarTable[varName] = obj;
            }
            // End and Error from the called body stop the caller too; any other result becomes
            // Continue.
            if (result == XMLSRun.End || result == XMLSRun.Error)
            {
                return result;
            }
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodContent(XMLSShell shell, XmlNode node)
        {
            string type = ((XmlElement)node).GetAttribute("type");
            string charset = ((XmlElement)node).GetAttribute("charset");
            // Both attributes are used literally, without variable resolution, and an absent
            // attribute sets an empty string.
            HttpContext.Current.Response.ContentType = type;
            HttpContext.Current.Response.Charset = charset;
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodWrite(XMLSShell shell, XmlNode node)
        {
            string value = ((XmlElement)node).GetAttribute("value");
            // A non-empty value attribute takes precedence over src and inner text, and it is
            // written as resolved, without template parsing.
            if (value != string.Empty)
            {
                if (!shell.GetValueString(value, out value))
                {
                    shell.ThrowError(node, "value:" + value, XError.VAR_NOT_EXISTS);
                    return XMLSRun.Error;
                }
                shell.Instance.OutBuffer.Append(value);
            }
            else 
            {
                string file;
                string dir;
                if (shell.GetNodeSrc(node, out file, out dir))
                {
                    string encoding = ((XmlElement)node).GetAttribute("encoding");
                    string html;
                    // An empty encoding attribute lets OpenTextFile detect the encoding from a
                    // byte order mark.
                    XMLSFile.OpenTextFile(file, encoding, out html);
                    XMLSTextParse.ParseHtml(dir, shell.Directory, ref html, shell.Instance.OutMap, shell.Instance.OutBuffer);
                } else {
                    string text = node.InnerText;
                    XMLSTextParse.ParseText(shell, ref text, shell.Instance.OutBuffer);
                }
            }
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodOut(XMLSShell shell, XmlNode node)
        {
            string value = ((XmlElement)node).GetAttribute("value");
            // key is resolved first, so a bad key is reported even when value is fine. The text is
            // built in a fresh StringBuilder and stored in OutMap instead of being written out.
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, "key:" + key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            if (value != string.Empty)
            {
                if (!shell.GetValueString(value, out value))
                {
                    shell.ThrowError(node, "value:" + value, XError.VAR_NOT_EXISTS);
                    return XMLSRun.Error;
                }
                shell.Instance.OutMap[key] = value;
            }
            else
            {
                string file;
                string dir;
                string encoding = ((XmlElement)node).GetAttribute("encoding");
                if (shell.GetNodeSrc(node, out file, out dir))
                {
                    string html;
                    XMLSFile.OpenTextFile(file, encoding, out html);
                    StringBuilder sb = new StringBuilder();
                    XMLSTextParse.ParseHtml(dir, shell.Directory, ref html, shell.Instance.OutMap, sb);
                    shell.Instance.OutMap[key] = sb.ToString();
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    string text = node.InnerText;
                    XMLSTextParse.ParseText(shell, ref text, sb);
                    shell.Instance.OutMap[key] = sb.ToString();
                }
            }
            return XMLSRun.Continue;
        }
        private static XMLSRun TagMethodRedirect(XMLSShell shell, XmlNode node)
        {
            // This method is private, so it is reached only through ParseXml. The URL is passed
            // through shell.GetWebPath before redirecting.
            string url = ((XmlElement)node).GetAttribute("url");
            string uStr;
            if (!shell.GetValueString(url, out uStr))
            {
                shell.ThrowError(node, "url:" + url, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // With endResponse true, ASP.NET ends the request inside Redirect, so the return below
            // is normally not reached.
            HttpContext.Current.Response.Redirect(shell.GetWebPath(uStr), true);
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodPut(XMLSShell shell, XmlNode node)
        {
            string value = ((XmlElement)node).GetAttribute("value");
            if (!shell.GetValueString(value, out value))
            {
                shell.ThrowError(node, "value:" + value, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            StringBuilder sb = new StringBuilder();
            // Unlike write's value attribute, the resolved value here is run through ParseText as
            // a template before it is stored as a string variable.
            XMLSTextParse.ParseText(shell, ref value, sb);
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = sb.ToString();
            return XMLSRun.Continue;
        }
    }
}
