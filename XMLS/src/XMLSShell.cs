/*
 * Interprets XML scripts. Loading a script registers each sub and function element of its root in
 * the engine's Function table, ParseXml() runs the one named main, and ParseXml(node) walks a
 * node's children, giving each element to the handler class for its tag and passing the XMLSRun
 * result back up. Handlers call back into the shell for several things: reading variables (the
 * "@name" and "name.key" forms resolve against VarTable), turning src attributes into file and web
 * paths, and reporting errors. Errors are written as an HTML page into the engine's OutBuffer
 * rather than thrown. A child shell built from a parent shares the parent's VarTable, engine,
 * directory and file path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Xml;

namespace XMLS
{
    public class XMLSShell
    {
        /// <summary>
        /// Variables for the whole script. Child shells hold this same dictionary object, so a
        /// value set in one is seen by all. Hashtable, ArrayList and DataRow values have members
        /// reachable through the dotted name forms handled below.
        /// </summary>
        public Dictionary<string, object> VarTable = new Dictionary<string, object>();
        public string Directory;
        /// <summary>
        /// Null for the top shell; GetTopShell follows this chain upward.
        /// </summary>
        public XMLSShell Parent;
        public XMLSEngine Instance;
        /// <summary>
        /// Script path without the ".config" suffix. It is stamped on each function LoadXmlFile
        /// registers, and it is the base URL for ConvertRelativeUrl.
        /// </summary>
        public string FilePath;

        public XMLSShell(XMLSEngine xmls, string shellDirectory)
        {
            Directory = shellDirectory;
            Instance = xmls;
            // Makes the name "null" resolve to a null value, so "@null" succeeds with a null
            // object instead of failing as an unknown variable.
            VarTable["null"] = null;
        }

        public XMLSShell(XMLSShell parent)
        {
            Parent = parent;
            Instance = parent.Instance;
            Directory = parent.Directory;
            FilePath = parent.FilePath;
            // Assigns the same dictionary, not a copy, so variables set while the child runs
            // remain in the parent afterwards.
            VarTable = parent.VarTable;
        }

        public void LoadXml(string filePath)
        {
            FilePath = filePath;
            // A FilePath of "news/list" loads "news/list.config", combined with Directory by
            // XMLSFile.GetShellFilePath.
            this.LoadXmlFile(XMLSFile.GetShellFilePath(Directory, FilePath + ".config"));
        }

        /// <summary>
        /// Reuses a cached XmlDocument keyed by file name, with a sliding expiration of CacheTime
        /// seconds. When CacheTime is zero or less, the cache is neither read nor written and the
        /// file is loaded again on every call.
        /// </summary>
        public void LoadXmlFile(string filename)
        {
            XmlDocument xmlDoc = null;

            if (XMLSGlobal.CacheTime > 0)
            {
                // HttpContext.Current must exist whenever CacheTime is positive. A cached
                // XmlDocument is the same object for every caller, and the loop below only reads
                // from it.
                xmlDoc = (XmlDocument)HttpContext.Current.Cache[filename];                
            }

            if (xmlDoc == null)
            {
                xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(filename);
                }
                catch (Exception ex)
                {
                    // A missing or malformed file is reported with code 0 and no node, and no
                    // function from it is registered.
                    ThrowError(null, ex.Message, 0);
                    return;
                }
                if (XMLSGlobal.CacheTime > 0)
                {
                    HttpContext.Current.Cache.Insert(filename, xmlDoc, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(XMLSGlobal.CacheTime));
                }
            }

            XMLSFunc func;
            // Every non-comment child of the root is cast to XmlElement, so the root may hold only
            // elements and comments. Each child is stored in Instance.Function under its name
            // attribute, overwriting any entry of that name from this or an earlier file. Elements
            // named neither sub nor function are still stored, with Type left at its default.
            foreach (XmlNode node in xmlDoc.DocumentElement)
            {
                if (XmlNodeType.Comment != node.NodeType)
                {
                    func = new XMLSFunc();
                    func.FilePath = this.FilePath;
                    func.Name = ((XmlElement)node).GetAttribute("name");
                    if (node.Name == "sub")
                    {
                        func.Type = XMLSFuncType.Sub;
                    }
                    else if (node.Name == "function")
                    {
                        func.Type = XMLSFuncType.Function;
                    }
                    func.Node = node;
                    Instance.Function[((XmlElement)node).GetAttribute("name")] = func;
                }
            }
        }

        /// <summary>
        /// Loads and caches exactly like LoadXmlFile. The difference is that the registered
        /// functions carry src as their FilePath instead of this shell's, so each function keeps
        /// the path of the file it came from.
        /// </summary>
        public void LoadIncludeXml(string filename, string src)
        {
            XmlDocument xmlDoc = null;

            if (XMLSGlobal.CacheTime > 0)
            {
                xmlDoc = (XmlDocument)HttpContext.Current.Cache[filename];
            }

            if (xmlDoc == null)
            {
                xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(filename);
                }
                catch (Exception ex)
                {
                    ThrowError(null, ex.Message, 0);
                    return;
                }
                if (XMLSGlobal.CacheTime > 0)
                {
                    HttpContext.Current.Cache.Insert(filename, xmlDoc, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(XMLSGlobal.CacheTime));
                }
            }

            XMLSFunc func;
            foreach (XmlNode node in xmlDoc.DocumentElement)
            {
                if (XmlNodeType.Comment != node.NodeType)
                {
                    func = new XMLSFunc();
                    func.FilePath = src;
                    func.Name = ((XmlElement)node).GetAttribute("name");
                    if (node.Name == "sub")
                    {
                        func.Type = XMLSFuncType.Sub;
                    }
                    else if (node.Name == "function")
                    {
                        func.Type = XMLSFuncType.Function;
                    }
                    func.Node = node;
                    Instance.Function[((XmlElement)node).GetAttribute("name")] = func;
                }
            }
        }

        /// <summary>
        /// Without a registered main function nothing runs and the result is Continue.
        /// </summary>
        public XMLSRun ParseXml()
        {
            if(Instance.Function.ContainsKey("main"))
            {
                return ParseXml(Instance.Function["main"].Node);
            }

            return XMLSRun.Continue;
        }

        public XMLSShell GetTopShell()
        {
            XMLSShell shell = this;
            while (shell.Parent != null)
            {
                shell = shell.Parent;
            }
            return shell;
        }

        /// <summary>
        /// Runs node's children in document order, skipping comments. The handler picked by each
        /// tag name returns an XMLSRun that decides whether the next child runs.
        /// </summary>
        public XMLSRun ParseXml(XmlNode node)
        {
            if(node == null)
            {
                // Code 2 is reported with a null node, so the error page shows FilePath instead of
                // surrounding markup.
                ThrowError(node, "Node", 2);
                return XMLSRun.Error;
            }

            XMLSRun run = XMLSRun.Continue;
            Type type;
            Object[] value;
            foreach (XmlNode child in node)
            {
                if (XmlNodeType.Comment != child.NodeType)
                {
                    switch (child.Name)
                    {
                        case "if":
                            run = XMLSTagIf.ParseXml(this, child);
                            break;
                        case "switch":
                            run = XMLSTagSwitch.ParseXml(this, child);
                            break;
                        case "for":
                            run = XMLSTagFor.ParseXml(this, child);
                            break;
                        case "request":
                            run = XMLSTagRequest.ParseXml(this, child);
                            break;
                        case "response":
                            run = XMLSTagResponse.ParseXml(this, child);
                            break;
                        case "verify":
                            run = XMLSTagVerify.ParseXml(this, child);
                            break;
                        case "db":
                            run = XMLSTagDb.ParseXml(this, child);
                            break;
                        case "string":
                            run = XMLSTagString.ParseXml(this, child);
                            break;
                        case "html":
                            run = XMLSTagHtml.ParseXml(this, child);
                            break;
                        case "map":
                            run = XMLSTagMap.ParseXml(this, child);
                            break;
                        case "table":
                            run = XMLSTagTable.ParseXml(this, child);
                            break;
                        case "row":
                            run = XMLSTagRow.ParseXml(this, child);
                            break;
                        case "array":
                            run = XMLSTagArray.ParseXml(this, child);
                            break;
                        case "call":
                            run = XMLSTagCall.ParseXml(this, child);
                            break;
                        case "var":
                            run = XMLSTagVar.ParseXml(this, child);
                            break;
                        case "datetime":
                            run = XMLSTagDatetime.ParseXml(this, child);
                            break;
                        case "utility":
                            run = XMLSTagUtility.ParseXml(this, child);
                            break;
                        case "math":
                            run = XMLSTagMath.ParseXml(this, child);
                            break;
                        case "return":
                            // return, break and end stop this body at once and pass their code to
                            // the caller, which may be a tag handler running nested content.
                            return XMLSRun.Return;
                        case "break":
                            return XMLSRun.Break;
                        case "end":
                            return XMLSRun.End;
                        // An if tag runs its else child itself, also when its own children are the
                        // true branch.
                        case "else":
                            if (node.Name != "if")
                            {
                                return Error(child, child.Name, 9);
                            }
                            break;
                        default:
                            value = new Object[2];
                            value[0] = this;
                            value[1] = child;
                            // Tags starting with xmls_ are extensions. The assembly with the tag's
                            // name is loaded, and its type XMLS.<tag> is cached in the static
                            // XMLSEngine.XMLSTag so later uses skip Assembly.Load. For example,
                            // xmls_foo loads assembly xmls_foo and type XMLS.xmls_foo, which must
                            // have a public static ParseXml taking this shell and the node and
                            // returning XMLSRun.
                            if (child.Name.StartsWith("xmls_"))
                            {
                                try
                                {
                                    if (!XMLSEngine.XMLSTag.TryGetValue(child.Name,out type))
                                    {
                                        System.Reflection.Assembly assem = System.Reflection.Assembly.Load(child.Name);
                                        type = assem.GetType("XMLS." + child.Name);
                                        XMLSEngine.XMLSTag[child.Name] = type;
                                    }
                                    run = (XMLSRun)type.InvokeMember("ParseXml", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, null, value);
                                }
                                catch (Exception ex)
                                {
                                    // Any failure while loading or invoking the extension is
                                    // reported with code 6 and the full exception text.
                                    return Error(child, ex.ToString(), 6);
                                }
                            }
                            else
                            {
                                // An unknown tag name gets code 9, the same code as an else
                                // outside an if.
                                return Error(child, child.Name, 9);
                            }
                            break;
                    }
                    // Only Return, End and Error end this loop early. A Continue or Break returned
                    // by a handler lets the next sibling run.
                    switch (run)
                    {
                        case XMLSRun.Return:
                            return XMLSRun.Return;
                        case XMLSRun.End:
                            return XMLSRun.End;
                        case XMLSRun.Error:
                            return XMLSRun.Error;
                    }
                }
            }
            return XMLSRun.Continue;
        }

        public bool GetValueInteger(string name, out int n)
        {
            n = 0;
            if (name.StartsWith("@"))
            {
                Object temp;
                int i = name.IndexOf(".");
                if (i > 0)
                {
                    string s = name.Substring(1, i - 1);                
                    string s1 = name.Substring(i + 1, name.Length - i - 1);
                    if (VarTable.TryGetValue(s, out temp))
                    {
                        try
                        {
                            if (temp is Hashtable)
                            {
                                temp = ((Hashtable)temp)[s1];
                            }
                            else if (temp is ArrayList)
                            {
                                temp = ((ArrayList)temp)[Convert.ToInt32(s1)];
                            }
                            else if (temp is DataRow)
                            {
                                temp = ((DataRow)temp)[s1];
                            }
                            else
                            {
                                return false;
                            }
                            n = Convert.ToInt32(temp);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    name = name.Substring(1, name.Length - 1);
                    if (VarTable.TryGetValue(name, out temp))
                    {
                        try
                        {
                            n = Convert.ToInt32(temp);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                try
                {
                    n = Convert.ToInt32(name);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same reference forms as GetValueInteger but returns the value unconverted. Text
        /// without @ comes back as the string itself, so "abc" gives obj "abc" and true.
        /// </summary>
        public bool GetValue(string name, out Object obj)
        {
            obj = null;
            if (name.StartsWith("@"))
            {                
                int i = name.IndexOf(".");
                if (i > 0)
                {
                    string s = name.Substring(1, i - 1);
                    string s1 = name.Substring(i + 1, name.Length - i - 1);
                    if (VarTable.TryGetValue(s, out obj))
                    {
                        try
                        {
                            if (obj is Hashtable)
                            {
                                obj = ((Hashtable)obj)[s1];
                            }
                            else if (obj is ArrayList)
                            {
                                obj = ((ArrayList)obj)[Convert.ToInt32(s1)];
                            }
                            else if (obj is DataRow)
                            {
                                obj = ((DataRow)obj)[s1];
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    name = name.Substring(1, name.Length - 1);
                    if (!VarTable.TryGetValue(name, out obj))
                    {
                        return false;
                    }
                }                
            }
            else
            {
                obj = name;
            }
            return true;
        }

        /// <summary>
        /// String form of the same lookup. Convert.ToString turns a null value into an empty
        /// string, so an absent Hashtable key gives "" and true, while an unknown variable gives
        /// false with s null. Literal text without @ is returned unchanged.
        /// </summary>
        public bool GetValueString(string name, out string s)
        {
            s = null;
            if (name.StartsWith("@"))
            {
                Object temp;
                int i = name.IndexOf(".");
                if (i > 0)
                {
                    string s1 = name.Substring(1, i - 1);
                    string s2 = name.Substring(i + 1, name.Length - i - 1);
                    if (VarTable.TryGetValue(s1, out temp))
                    {
                        try
                        {
                            if (temp is Hashtable)
                            {
                                temp = ((Hashtable)temp)[s2];
                            }
                            else if (temp is ArrayList)
                            {
                                temp = ((ArrayList)temp)[Convert.ToInt32(s2)];
                            }
                            else if (temp is DataRow)
                            {
                                temp = ((DataRow)temp)[s2];
                            }
                            else
                            {
                                return false;
                            }
                            s = Convert.ToString(temp);
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    name = name.Substring(1, name.Length - 1);
                    if (VarTable.TryGetValue(name, out temp))
                    {
                        s = Convert.ToString(temp);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                s = name;                
            }
            return true;
        }

        /// <summary>
        /// Like GetValueInteger, but the name carries no @ and there is no literal fallback.
        /// "count" reads variable count and "row.id" reads member id of row. A name whose first
        /// character is the dot is looked up whole.
        /// </summary>
        public bool GetVarInteger(string name, out int n)
        {
            int i = name.IndexOf(".");
            n = 0;

            Object temp;
            if (i > 0)
            {
                string s = name.Substring(0, i);
                string s1 = name.Substring(i + 1, name.Length - i - 1);
                if (VarTable.TryGetValue(s, out temp))
                {
                    try
                    {
                        if (temp is Hashtable)
                        {
                            temp = ((Hashtable)temp)[s1];
                        }
                        else if (temp is ArrayList)
                        {
                            temp = ((ArrayList)temp)[Convert.ToInt32(s1)];
                        }
                        else if (temp is DataRow)
                        {
                            temp = ((DataRow)temp)[s1];
                        }
                        else
                        {
                            return false;
                        }
                        n = Convert.ToInt32(temp);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (VarTable.TryGetValue(name, out temp))
                {
                    try
                    {
                        n = Convert.ToInt32(temp);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }     

        /// <summary>
        /// String counterpart of GetVarInteger, with the same split at the first dot and the same
        /// container rules.
        /// </summary>
        public bool GetVarString(string name, out string s)
        {
            s = null;

            Object temp;
            int i = name.IndexOf(".");
            if (i > 0)
            {
                string s1 = name.Substring(0, i);
                string s2 = name.Substring(i + 1, name.Length - i - 1);
                if (VarTable.TryGetValue(s1, out temp))
                {
                    try
                    {
                        if (temp is Hashtable)
                        {
                            temp = ((Hashtable)temp)[s2];
                        }
                        else if (temp is ArrayList)
                        {
                            temp = ((ArrayList)temp)[Convert.ToInt32(s2)];
                        }
                        else if (temp is DataRow)
                        {
                            temp = ((DataRow)temp)[s2];
                        }
                        else
                        {
                            return false;
                        }
                        s = Convert.ToString(temp);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (VarTable.TryGetValue(name, out temp))
                {
                    s = Convert.ToString(temp);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a plain or dotted variable and converts it with Convert.ToDateTime. s stays
        /// DateTime.MinValue whenever false is returned.
        /// </summary>
        public bool GetVarDatetime(string name, out DateTime s)
        {
            s = DateTime.MinValue;

            Object temp;
            int i = name.IndexOf(".");
            if (i > 0)
            {
                string s1 = name.Substring(0, i);
                string s2 = name.Substring(i + 1, name.Length - i - 1);
                if (VarTable.TryGetValue(s1, out temp))
                {
                    try
                    {
                        if (temp is Hashtable)
                        {
                            temp = ((Hashtable)temp)[s2];
                        }
                        else if (temp is ArrayList)
                        {
                            temp = ((ArrayList)temp)[Convert.ToInt32(s2)];
                        }
                        else if (temp is DataRow)
                        {
                            temp = ((DataRow)temp)[s2];
                        }
                        else
                        {
                            return false;
                        }
                        s = Convert.ToDateTime(temp);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (VarTable.TryGetValue(name, out temp))
                {
                    s = Convert.ToDateTime(temp);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }         

        /// <summary>
        /// Returns the raw value. The dotted form returns false for an unknown variable, an
        /// unsupported container or a failed index. A plain name always returns true, with o null
        /// when the variable does not exist.
        /// </summary>
        public bool GetVar(string name, out Object o)
        {            
            int i = name.IndexOf(".");       
            if (i > 0)
            {
                string s1 = name.Substring(0, i);
                string s2 = name.Substring(i + 1, name.Length - i - 1);
                if (VarTable.TryGetValue(s1, out o))
                {
                    try
                    {
                        if (o is Hashtable)
                        {
                            o = ((Hashtable)o)[s2];
                        }
                        else if (o is ArrayList)
                        {
                            o = ((ArrayList)o)[Convert.ToInt32(s2)];
                        }
                        else if (o is DataRow)
                        {
                            o = ((DataRow)o)[s2];
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                VarTable.TryGetValue(name, out o);
            }
            return true;
        }

        /// <summary>
        /// Resolves node's src attribute into a local file path and a web path. An empty or absent
        /// attribute returns false, and the value may be a variable reference read through
        /// GetValueString. A leading ~ makes both paths relative to Directory through XMLSFile.
        /// Otherwise the file is resolved against the node's BaseURI and the web path against
        /// FilePath by ConvertRelativeUrl.
        /// </summary>
        public bool GetNodeSrc(XmlNode node, out string file, out string src)
        {
            src = ((XmlElement)node).GetAttribute("src");
            file = string.Empty;
            if (src == string.Empty)
            {
                return false;
            }

            if (GetValueString(src, out file))
            {
                if (file.StartsWith("~"))
                {
                    file = file.Substring(1);
                    src = XMLSFile.GetShellWebFilePath(Directory, file);
                    file = XMLSFile.GetShellFilePath(Directory, file);
                }
                else
                {
                    Uri baseUri = new Uri(node.BaseURI);
                    Uri u = new Uri(baseUri, file);
                    src = ConvertRelativeUrl(this.FilePath, file);
                    file = u.LocalPath;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a src value into a URL for output. "?id=3" is appended to the current request
        /// path, and "~x" is resolved under Directory. Values starting with / or with an http,
        /// https or ftp scheme return unchanged. Anything else is made relative to FilePath.
        /// </summary>
        public string GetWebPath(string src)
        {            
            if (src.StartsWith("?"))
            {
                src = HttpContext.Current.Request.Path + src;
            }
            else if (src.StartsWith("~"))
            {
                src = XMLSFile.GetShellWebFilePath(Directory, src.Substring(1));
            }
            else
            {
                if (src.StartsWith("/") || src.StartsWith("http://") || src.StartsWith("https://") || src.StartsWith("ftp://"))
                {
                    return src;
                }
                src = ConvertRelativeUrl(this.FilePath, src);
            }
            return src;
        }

        /// <summary>
        /// Drops urlBase's last segment, taken as a file name, plus one more segment for each
        /// leading "..". Example: base "a/b/page" with "../img/x.png" gives upCount 1, keeps "a/",
        /// skips the "..", adds "img/" and ends with "a/img/x.png". Only leading ".." segments
        /// count; "." and later ".." segments are copied as they are. Once upCount reaches the
        /// number of base folders, no base segment is kept.
        /// </summary>
        public string ConvertRelativeUrl(string urlBase, string urlRelative)
        {
            string[] relativeParts = urlRelative.Split(new char[] { '/' });
            int upCount = 0;
            for (int i = 0; i < relativeParts.Length; i++)
            {
                if (relativeParts[i] == "..")
                {
                    upCount++;
                }
                else
                {
                    break;
                }
            }
            string[] baseParts = urlBase.Split(new char[] { '/' });
            StringBuilder newURL = new StringBuilder();
            int PathLength = baseParts.Length - upCount - 1;
            for (int iPLength = 0; iPLength < PathLength; iPLength++)
            {
                newURL.Append(baseParts[iPLength] + "/");
            }
            PathLength = relativeParts.Length - 1;
            for (int jCount = upCount; jCount < PathLength; jCount++)
            {
                newURL.Append(relativeParts[jCount] + "/");
            }
            newURL.Append(relativeParts[PathLength]);
            return newURL.ToString();
        }

        /// <summary>
        /// File-only variant of GetNodeSrc. A "~" value is resolved under Directory, and any other
        /// value against the node's BaseURI.
        /// </summary>
        public bool GetNodeSrc(XmlNode node, out string file)
        {
            string src = ((XmlElement)node).GetAttribute("src");
            file = string.Empty;
            if(src == string.Empty)
            {
                return false;
            }
                        
            if(GetValueString(src,out file))
            {
                if (file.StartsWith("~"))
                {
                    file = XMLSFile.GetShellFilePath(Directory, file.Substring(1));
                }
                else
                {
                    Uri baseUri = new Uri(node.BaseURI);
                    Uri u = new Uri(baseUri, file);
                    file = u.LocalPath;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does not throw. It appends an HTML error page to Instance.OutBuffer, and callers stop by
        /// returning XMLSRun.Error, usually through Error below. The code's description is read
        /// from resource.map.config, first under Directory's data folder and otherwise at the path
        /// XMLSFile.GetMapPath gives. When neither the file nor the entry exists, the description
        /// is left blank.
        /// </summary>
        public void ThrowError(XmlNode node, string error, int errCode)
        {
            string errCodeFile = XMLSFile.GetShellFilePath(Directory, "\\data\\resource.map.config");            
            if (!File.Exists(errCodeFile))
            {
                errCodeFile = XMLSFile.GetMapPath("data\\resource.map.config");
            }
            StringBuilder outBuffer = Instance.OutBuffer;            
            outBuffer.Append("<html><title>Error</title><style>body{font-size:12px;}</style><body>");
            if (node != null)
            {
                outBuffer.AppendFormat("<h3>Error Url:<br/><span style=\"color:blue;font-size:12px;\">{0}</span></h3>", node.BaseURI);                
                outBuffer.AppendFormat("<h4>Error Code:({0})<br/><span style=\"color:blue;font-size:12px;\">{1}</span></h4>", errCode, XMLSMapFile.GetKeyValue(errCodeFile, errCode.ToString()));
                outBuffer.AppendFormat("<h3>Error Description:<br/><span style=\"color:blue;font-size:12px;\">{0}</span></h3>", error);
                // Lists every sibling of the failing node, HTML-encoded, with the failing node
                // itself in bold red. This branch needs a node that has a parent and a current
                // HttpContext.
                foreach(XmlNode node1 in node.ParentNode.ChildNodes)
                {
                    if(node1 != node)
                    {
                        outBuffer.AppendFormat("<span style=\"color:#666666\">{0}</span><br>", HttpContext.Current.Server.HtmlEncode(node1.OuterXml));
                    }
                    else
                    {
                        outBuffer.AppendFormat("<span style=\"font-weight:bold;color:red\">{0}</span><br>", HttpContext.Current.Server.HtmlEncode(node1.OuterXml));
                    }
                }
            }
            else
            {
                outBuffer.AppendFormat("<h3>Error:<br/><span style=\"color:blue;font-size:12px;\">{0}</span></h3>", this.FilePath);
                outBuffer.AppendFormat("<h4>Error Code:({0})<br/><span style=\"color:blue;font-size:12px;\">{1}</span></h4>", errCode, XMLSMapFile.GetKeyValue(errCodeFile, errCode.ToString()));
                outBuffer.AppendFormat("<h3>Error Description:<br/><span style=\"color:blue;font-size:12px;\">{0}</span></h3>", error);
            }
            outBuffer.Append("</body></html>");
        }

        /// <summary>
        /// Lets a handler report and stop in one statement, as in return shell.Error(node, text,
        /// code), so ParseXml receives Error and unwinds.
        /// </summary>
        public XMLSRun Error(XmlNode node, string error, int errCode)
        {
            ThrowError(node, error, errCode);
            return XMLSRun.Error;
        }
        
    }
}
