/*
 * Turns request-tag nodes of an XMLS script into reads and writes of the current ASP.NET request,
 * session and cookies. ParseXml reads the node's method attribute and hands the node to one
 * handler; an unknown or missing method does nothing and execution continues. Every handler except
 * TagMethodUrl first resolves the key attribute through shell.GetValueString and returns
 * XMLSRun.Error with XError.VAR_NOT_EXISTS when that fails. The reading handlers then store their
 * result in shell.VarTable under the node's name attribute. All data comes from
 * HttpContext.Current, so these handlers only work inside a web request.
 */
using System;
using System.Web;
using System.IO;
using System.Xml;

namespace XMLS
{
    public class XMLSTagRequest
    {
        public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
        {
            switch (((XmlElement)node).GetAttribute("method"))
            {
                case "get": return TagMethodGet(shell, node);
                case "gets": return TagMethodGets(shell, node);
                case "post": return TagMethodPost(shell, node);
                case "posts": return TagMethodPosts(shell, node);
                case "getSession": return TagMethodSessionGet(shell, node);
                case "setSession": return TagMethodSessionSet(shell, node);
                case "getCookie": return TagMethodCookieGet(shell, node);
                case "setCookie": return TagMethodCookieSet(shell, node);
                case "url": return TagMethodUrl(shell, node);
                case "file": return TagMethodFile(shell, node);
            }
            // Returning Continue rather than Error means a misspelt method is silently skipped.
            return XMLSRun.Continue;
        }
        
        public static XMLSRun TagMethodGet(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // An absent or empty query value falls back to the node's inner text when that text is
            // non-empty; otherwise the variable gets null or empty. For ?id= with inner text "1",
            // the variable becomes "1".
            string value = HttpContext.Current.Request.QueryString.Get(key);
            if (string.IsNullOrEmpty(value))
            {
                string def = node.InnerText;
                if (!string.IsNullOrEmpty(def))
                {
                    value = def;
                }
            }
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = value;
            return XMLSRun.Continue;
        }
        
        public static XMLSRun TagMethodGets(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // Keys and defaults pair up by position. With key "page,size", text "1,20" and
            // ?size=50, the hashtable holds page="1" and size="50". Neither list is trimmed, so a
            // space after a comma becomes part of the name. Keys beyond the end of the default
            // list keep the raw query value.
            string[] keys = key.Split(',');
            string[] def = null;
            string value = node.InnerText;
            if (!string.IsNullOrEmpty(value))
            {
                def = value.Split(',');
            }
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            for (int i = 0; i < keys.Length; i++)
            {
                value = HttpContext.Current.Request.QueryString.Get(keys[i]);
                if (string.IsNullOrEmpty(value) && def != null && i < def.Length)
                {
                    value = def[i];
                }
                result[keys[i]] = value;
            }

            // The whole Hashtable is stored under the name attribute, not a string.
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = result;
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodPost(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // Uses the same fallback rule as TagMethodGet, but reads posted form fields instead of
            // the query string.
            string value = HttpContext.Current.Request.Form[key];
            if (string.IsNullOrEmpty(value))
            {
                string def = node.InnerText;
                if (!string.IsNullOrEmpty(def))
                {
                    value = def;
                }
            }
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = value;
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodPosts(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // Uses the same positional pairing of keys and defaults as TagMethodGets, but reads
            // form fields.
            string[] keys = key.Split(',');
            string[] def = null;
            string value = node.InnerText;
            if (!string.IsNullOrEmpty(value))
            {
                def = value.Split(',');
            }
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            for (int i = 0; i < keys.Length; i++)
            {
                value = HttpContext.Current.Request.Form[keys[i]];
                if (string.IsNullOrEmpty(value) && def != null && i < def.Length)
                {
                    value = def[i];
                }
                result[keys[i]] = value;
            }

            shell.VarTable[((XmlElement)node).GetAttribute("name")] = result;
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodFile(XMLSShell shell, XmlNode node)
        {
            // The do attribute picks the action. getExtension and getFileName only read the
            // uploaded name; any other value, including none, saves the file.
            string doStr = ((XmlElement)node).GetAttribute("do");
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, "key:" + key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            HttpPostedFile postedFile = HttpContext.Current.Request.Files[key];
            // A key with no matching uploaded file is reported as a missing variable through
            // shell.Error, and that result is returned directly.
            if (postedFile == null)
            {
                return shell.Error(node, "key:" + key, XError.VAR_NOT_EXISTS);
            }
            if (doStr == "getExtension")
            {
                // The extension is lowercased and keeps its leading dot, so "Photo.JPG" gives
                // ".jpg".
                shell.VarTable[((XmlElement)node).GetAttribute("name")] = System.IO.Path.GetExtension(postedFile.FileName).ToLower();
                return XMLSRun.Continue;
            }
            if (doStr == "getFileName")
            {
                // Path.GetFileName keeps only the last segment of the name the browser sent.
                shell.VarTable[((XmlElement)node).GetAttribute("name")] = System.IO.Path.GetFileName(postedFile.FileName);
                return XMLSRun.Continue;
            }
            string path = ((XmlElement)node).GetAttribute("path");
            if (!shell.GetValueString(path, out path))
            {
                shell.ThrowError(node, "path:" + path, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            string fileName = ((XmlElement)node).GetAttribute("fileName");
            // A fileName attribute gives a base name, and the upload's lowercased extension is
            // appended to it; without the attribute the client's own file name is kept. With path
            // "upload/", fileName "avatar" and upload "Me.JPG", the file is saved as
            // "upload/avatar.jpg".
            if (fileName != string.Empty)
            {
                if (!shell.GetValueString(fileName, out fileName))
                {
                    shell.ThrowError(node, "fileName:" + fileName, XError.VAR_NOT_EXISTS);
                    return XMLSRun.Error;
                }
                fileName = fileName + System.IO.Path.GetExtension(postedFile.FileName).ToLower();
            }
            else
            {
                fileName = System.IO.Path.GetFileName(postedFile.FileName);
            }
            try
            {
                // path and fileName are joined with no separator, so path must end with '/'.
                // GetMapPath turns that into a disk path under the base directory, while the
                // variable receives XMLSGlobal.ApplicationPath plus the same relative path, which
                // is a web address.
                postedFile.SaveAs(XMLSFile.GetMapPath(path + fileName));
                shell.VarTable[((XmlElement)node).GetAttribute("name")] = XMLSGlobal.ApplicationPath + path + fileName;
            }
            catch (Exception ex)
            {
                // Any exception from saving is reported with code 5 and the exception text, and
                // the variable is left unset.
                return shell.Error(node, ex.ToString(), 5);
            }
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodUrl(XMLSShell shell, XmlNode node)
        {
            // Stores the full request URL, query string included; no key is read.
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = HttpContext.Current.Request.Url.ToString();
            return XMLSRun.Continue;
        }

        // =================================
        // Session
        // =================================

        public static XMLSRun TagMethodSessionGet(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // The session object is stored as it is, with no conversion to string; a missing entry
            // yields null.
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = HttpContext.Current.Session[key];
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodSessionSet(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // The value is resolved to a string, so entries written here are strings, even though
            // TagMethodSessionGet can read objects of any type.
            string value = ((XmlElement)node).GetAttribute("value");
            if (!shell.GetValueString(value, out value))
            {
                shell.ThrowError(node, value, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            HttpContext.Current.Session[key] = value;
            return XMLSRun.Continue;
        }

        // =================================
        // Cookie
        // =================================

        public static XMLSRun TagMethodCookieGet(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // A missing cookie stores null rather than raising an error.
            HttpCookie cookie = HttpContext.Current.Request.Cookies[key];
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = cookie != null ? cookie.Value : null;
            return XMLSRun.Continue;
        }

        public static XMLSRun TagMethodCookieSet(XMLSShell shell, XmlNode node)
        {
            string key = ((XmlElement)node).GetAttribute("key");
            if (!shell.GetValueString(key, out key))
            {
                shell.ThrowError(node, key, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // expires is resolved as an integer number of seconds from now, in local time; 3600
            // makes the cookie last one hour. It is resolved before value, so a bad expires is
            // reported first.
            string value = ((XmlElement)node).GetAttribute("expires");
            int ic = 0;
            if (!shell.GetValueInteger(value, out ic))
            {
                shell.ThrowError(node, value, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            value = ((XmlElement)node).GetAttribute("value");
            if (!shell.GetValueString(value, out value))
            {
                shell.ThrowError(node, value, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // Indexing Response.Cookies by name adds the cookie to the response when it is absent,
            // so both lines act on the same cookie.
            HttpContext.Current.Response.Cookies[key].Value = value;
            HttpContext.Current.Response.Cookies[key].Expires = DateTime.Now.AddSeconds(ic);
            return XMLSRun.Continue;
        }
    }
}
