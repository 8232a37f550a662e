/*
 * Expands template text in which markers such as {#name#}, {##name#} and {#!name#} stand for
 * values, and rewrites SQL text and link attributes before output. An instance splits a template
 * once in its constructor into literal and marker tokens. Its ParseText overloads then render
 * those tokens against a DataRow, a Hashtable or an XMLSShell's variables, so one instance can
 * fill many records. The static methods work in one pass instead: ParseValues and ParseEval
 * replace @variables in expressions, ParseSql substitutes and quotes the values after comparison
 * operators, and ParseHtml expands markers while rewriting href, src and background links inside
 * tags. ParseHtml calls ExecShell for {#!...#} markers and ExecInclude for {#@...#} markers, and
 * ExecInclude calls ParseHtml again on the included file, so includes nest; markers that print the
 * request path or HTML- or URL-encode go through HttpContext.Current and need a live ASP.NET
 * request.
 */
using System.Web;
using System.Xml;
using System.Text;
using System.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace XMLS
{
    /// <summary>
    /// Holds the token list of one template. The constructor fills it and the instance ParseText
    /// overloads only read it, so a single instance can render the same template for many records
    /// in turn.
    /// </summary>
    public class XMLSTextParse
    {
        /// <summary>
        /// The webPath passed to the constructor, written out unchanged for {##FILE#} by the
        /// instance ParseText overloads.
        /// </summary>
        string _WebPath;
        // 解析string格式文本的变量表
        List<ParseValue> _ParseValues = new List<ParseValue>();
        // 初始化的XMLS根路径
        string _ROOT = string.Empty;
        /// <summary>
        /// Splits htmlData into tokens in one pointer scan. Each '{#' closes the literal run before
        /// it, the character after it picks the marker type, and the marker ends at the first '}'
        /// whose preceding character is '#'. For example "a{#x#}b" gives a literal "a", a type-0
        /// token "x" and a literal "b", and "{##ROOT#}" yields a type-1 token "ROOT". An empty
        /// htmlData yields one empty literal, because the pointer of a fixed string reads the
        /// terminating null character.
        /// </summary>
        public unsafe XMLSTextParse(string shellDirectory, string webPath, string htmlData)
        {
            _WebPath = webPath;
            // _ROOT is fixed here once, so every render of this instance writes the same root,
            // whatever record or shell it is given.
            _ROOT = XMLSGlobal.ApplicationPath + XMLSFile.GetShellWebPath(shellDirectory);
            ParseValue parseValue;
            // fixed pins the string so it can be read through pointers; pointer differences are
            // turned back into indexes for Substring.
            fixed (char* pBegin = htmlData)
            {
                char* pStart = pBegin;
                char* pEnd = pBegin + htmlData.Length;
                // nBegin is the index where the current literal run starts; it moves just past
                // each closing '}'.
                int nBegin = 0;
                int nType = 0;
                do
                {
                    if (*pStart == '{' && *(pStart + 1) == '#')
                    {
                        parseValue = new ParseValue();
                        // The literal runs from nBegin up to the '{'; pStart - pBegin converts the
                        // pointer back into a string index.
                        parseValue.Value = htmlData.Substring(nBegin, System.Convert.ToInt32(pStart - pBegin) - nBegin);
                        parseValue.Type = -1;
                        _ParseValues.Add(parseValue);
                        // '{##' marks a built-in or prefixed form (type 1) and '{#!' a type-2
                        // marker; both skip three characters, while a plain '{#' skips two and
                        // starts a variable name (type 0).
                        if (*(pStart + 2) == '#')
                        {
                            pStart += 3;
                            nType = 1;
                        }
                        else if (*(pStart + 2) == '!')
                        {
                            pStart += 3;
                            nType = 2;
                        }
                        else
                        {
                            pStart += 2;
                            nType = 0;
                        }

                        // pStep searches for the closing '#}' from the first character of the
                        // name; if none is found it stops at pEnd, which also ends the outer loop.
                        char* pStep = pStart;
                        while (pStep < pEnd)
                        {
                            // Testing the character before '}' means the closing is '#}'; the name
                            // length pStep - pStart - 1 leaves that '#' out. For "{#x#}" the name
                            // starts at the 'x' and the length is 1.
                            if (*pStep == '}' && *(pStep - 1) == '#')
                            {
                                parseValue = new ParseValue();
                                parseValue.Value = htmlData.Substring(System.Convert.ToInt32(pStart - pBegin), System.Convert.ToInt32(pStep - pStart - 1));
                                parseValue.Type = nType;
                                _ParseValues.Add(parseValue);
                                // The next literal starts right after the '}'.
                                nBegin = System.Convert.ToInt32(pStep - pBegin) + 1;
                                break;
                            }

                            pStep++;
                        }

                        // Resuming at the '}' lets the increment below continue with the first
                        // character after the marker.
                        pStart = pStep;
                    }

                    pStart++;
                } while (pStart < pEnd);

                // The text after the last marker, or the whole input when there is no marker,
                // becomes the final literal token.
                parseValue = new ParseValue();
                parseValue.Value = htmlData.Substring(nBegin, htmlData.Length - nBegin);
                parseValue.Type = -1;
                _ParseValues.Add(parseValue);
            }
        }

        /// <summary>
        /// Reports whether any plain {#name#} token uses exactly this name, compared
        /// case-sensitively. Built-in and prefixed {##...#} forms are not matched even when they
        /// read a value of that name.
        /// </summary>
        public bool Contains(string key)
        {
            for (int i = 0; i < _ParseValues.Count; i++)
            {
                ParseValue parseValue = _ParseValues[i];
                if (parseValue.Type == 0)
                {
                    if (parseValue.Value == key)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Renders the tokens in order into buffer, taking values from the row's columns. A plain
        /// name whose column is missing appends nothing, because the indexer's exception is caught,
        /// while prefixed forms test Columns.Contains first and skip a missing column. A failing
        /// conversion inside a prefixed form, such as a non-numeric LEFT count or a value that is
        /// not a date, is not caught here and reaches the caller. There is no URL: form in this
        /// overload, so {##URL:x#} writes nothing.
        /// </summary>
        public void ParseText(DataRow map, StringBuilder buffer)
        {
            for (int i = 0; i < _ParseValues.Count; i++)
            {
                ParseValue parseValue = _ParseValues[i];
                switch (parseValue.Type)
                {
                    // Literal text is copied as it stands.
                    case -1:
                        buffer.Append(parseValue.Value);
                        break;
                    case 0:
                        // Append(object) writes the value's string form; a DBNull value writes an
                        // empty string.
                        try { buffer.Append(map[parseValue.Value]); }
                        catch { }
                        break;
                    case 1:
                        {
                            // Exact names are tested first; anything else falls to the prefix
                            // forms below, and text matching none of them writes nothing.
                            switch (parseValue.Value)
                            {
                                case "ROOT":
                                    buffer.Append(_ROOT);
                                    break;
                                case "PATH":
                                    // The path of the current request, which needs
                                    // HttpContext.Current to be set.
                                    buffer.Append(HttpContext.Current.Request.Path);
                                    break;
                                case "FILE":
                                    buffer.Append(_WebPath);
                                    break;
                                default:
                                    // LEFT:column,count writes at most count characters: with
                                    // "Hello World" in Title, LEFT:Title,5 writes "Hello", and a
                                    // count beyond the length writes the whole value. The text
                                    // must contain a comma, or elems[1] throws
                                    // IndexOutOfRangeException.
                                    if (parseValue.Value.StartsWith("LEFT:"))
                                    {
                                        string[] elems = parseValue.Value.Substring(5).Split(',');
                                        if (map.Table.Columns.Contains(elems[0]))
                                        {
                                            object outval = map[elems[0]];
                                            // Convert.ToString turns DBNull into an empty string,
                                            // so a null column writes nothing.
                                            string val = System.Convert.ToString(outval);
                                            int len = System.Convert.ToInt32(elems[1]);
                                            if (len > val.Length)
                                            {
                                                len = val.Length;
                                            }
                                            buffer.Append(val.Substring(0, len));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("DATE:"))
                                    {
                                        // DATE:column,format formats the value with
                                        // DateTime.ToString. Only the text between the first and
                                        // second comma is used as the format, so a format cannot
                                        // itself contain a comma.
                                        string[] elems = parseValue.Value.Substring(5).Split(',');
                                        if (map.Table.Columns.Contains(elems[0]))
                                        {
                                            object outval = map[elems[0]];
                                            // Convert.ToDateTime accepts a DateTime or a parsable
                                            // string; DBNull or other values throw out of this
                                            // method.
                                            DateTime date = System.Convert.ToDateTime(outval);
                                            buffer.Append(date.ToString(elems[1]));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("HTML:"))
                                    {
                                        string key = parseValue.Value.Substring(5);
                                        if (map.Table.Columns.Contains(key))
                                        {
                                            object outval = map[key];
                                            // HtmlEncode escapes markup characters so the value
                                            // shows as text inside HTML.
                                            buffer.Append(HttpContext.Current.Server.HtmlEncode(outval.ToString()));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("SQL:"))
                                    {
                                        string key = parseValue.Value.Substring(4);
                                        if (map.Table.Columns.Contains(key))
                                        {
                                            object outval = map[key];
                                            // Doubling each single quote lets the value sit inside
                                            // a quoted SQL string literal: O'Brien becomes
                                            // O''Brien.
                                            buffer.Append(outval.ToString().Replace("'", "''"));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("XML:"))
                                    {
                                        string key = parseValue.Value.Substring(4);
                                        if (map.Table.Columns.Contains(key))
                                        {
                                            object outval = map[key];
                                            string outStr = outval.ToString();
                                            // Ampersands are replaced first; replacing them later
                                            // would turn the '&' of the entities just written into
                                            // '&amp;' again.
                                            outStr = outStr.Replace("&", "&amp;");
                                            outStr = outStr.Replace("<", "&lt;");
                                            outStr = outStr.Replace(">", "&gt;");
                                            outStr = outStr.Replace("'", "&apos;");
                                            outStr = outStr.Replace("\"", "&quot;");
                                            buffer.Append(outStr);
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("ROOT:"))
                                    {
                                        string key = parseValue.Value.Substring(5);
                                        if (map.Table.Columns.Contains(key))
                                        {
                                            object outval = map[key];
                                            // The value may itself hold the text {##ROOT#}, which
                                            // is replaced here because values are not scanned for
                                            // markers otherwise.
                                            string outStr = outval.ToString().Replace("{##ROOT#}", _ROOT);
                                            buffer.Append(outStr);
                                        }
                                    }

                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Renders like the DataRow overload, with values looked up by key in a Hashtable and a
        /// URL: form added. A missing key gives null from the Hashtable indexer, so a plain name
        /// appends nothing and every prefixed form skips; conversion failures in LEFT and DATE
        /// still propagate to the caller.
        /// </summary>
        public void ParseText(Hashtable map, StringBuilder buffer)
        {
            for (int i = 0; i < _ParseValues.Count; i++)
            {
                ParseValue parseValue = _ParseValues[i];
                switch (parseValue.Type)
                {
                    case -1:
                        buffer.Append(parseValue.Value);
                        break;
                    case 0:
                        // No try block is needed here: a missing key yields null, and appending a
                        // null object adds nothing.
                        buffer.Append(map[parseValue.Value]);
                        break;
                    case 1:
                        {
                            switch (parseValue.Value)
                            {
                                case "ROOT":
                                    buffer.Append(_ROOT);
                                    break;
                                case "PATH":
                                    buffer.Append(HttpContext.Current.Request.Path);
                                    break;
                                case "FILE":
                                    buffer.Append(_WebPath);
                                    break;
                                default:
                                    if (parseValue.Value.StartsWith("LEFT:"))
                                    {
                                        string[] elems = parseValue.Value.Substring(5).Split(',');
                                        // A key missing from the Hashtable gives null, and the
                                        // form then writes nothing.
                                        object outval = map[elems[0]];
                                        if (outval != null)
                                        {
                                            // The value is turned to text before it is cut, so a
                                            // non-string value is shortened by its string form.
                                            string val = System.Convert.ToString(outval);
                                            int len = System.Convert.ToInt32(elems[1]);
                                            if (len > val.Length)
                                            {
                                                len = val.Length;
                                            }
                                            buffer.Append(val.Substring(0, len));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("DATE:"))
                                    {
                                        string[] elems = parseValue.Value.Substring(5).Split(',');
                                        object outval = map[elems[0]];
                                        if (outval != null)
                                        {
                                            // Convert.ToDateTime accepts a DateTime or a parsable
                                            // string; anything else throws out of this method.
                                            DateTime date = System.Convert.ToDateTime(outval);
                                            buffer.Append(date.ToString(elems[1]));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("HTML:"))
                                    {
                                        string key = parseValue.Value.Substring(5);
                                        object outval = map[key];
                                        if (outval != null)
                                        {
                                            buffer.Append(HttpContext.Current.Server.HtmlEncode(outval.ToString()));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("URL:"))
                                    {
                                        string key = parseValue.Value.Substring(4);
                                        object outval = map[key];
                                        if (outval != null)
                                        {
                                            // UrlEncode makes the value fit into a query string;
                                            // for example a space becomes '+'.
                                            buffer.Append(HttpContext.Current.Server.UrlEncode(outval.ToString()));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("SQL:"))
                                    {
                                        string key = parseValue.Value.Substring(4);
                                        object outval = map[key];
                                        if (outval != null)
                                        {
                                            // Single quotes are doubled so the value can be placed
                                            // between quotes in SQL text.
                                            buffer.Append(outval.ToString().Replace("'", "''"));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("XML:"))
                                    {
                                        string key = parseValue.Value.Substring(4);
                                        object outval = map[key];
                                        if (outval != null)
                                        {
                                            string outStr = outval.ToString();
                                            outStr = outStr.Replace("&", "&amp;");
                                            outStr = outStr.Replace("<", "&lt;");
                                            outStr = outStr.Replace(">", "&gt;");
                                            outStr = outStr.Replace("'", "&apos;");
                                            outStr = outStr.Replace("\"", "&quot;");
                                            buffer.Append(outStr);
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("ROOT:"))
                                    {
                                        string key = parseValue.Value.Substring(5);
                                        object outval = map[key];
                                        if (outval != null)
                                        {
                                            string outStr = outval.ToString().Replace("{##ROOT#}", _ROOT);
                                            buffer.Append(outStr);
                                        }
                                    }

                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Renders the tokens against a shell's variables. GetVarString and GetVarDatetime report
        /// through their return value whether the variable was found, and a token whose variable is
        /// not found writes nothing. Because the template is tokenized once, the same instance can
        /// render again after the shell's variables change.
        /// </summary>
        public void ParseText(XMLSShell shell, StringBuilder buffer)
        {
            for (int i = 0; i < _ParseValues.Count; i++)
            {
                ParseValue parseValue = _ParseValues[i];
                switch (parseValue.Type)
                {
                    case -1:
                        buffer.Append(parseValue.Value);
                        break;
                    case 0:
                        {
                            string valueStr;
                            // Unlike the Hashtable overload, the outcome of the lookup decides
                            // whether anything is appended.
                            if (shell.GetVarString(parseValue.Value, out valueStr))
                            {
                                buffer.Append(valueStr);
                            }
                        }
                        break;
                    case 1:
                        {
                            switch (parseValue.Value)
                            {
                                case "ROOT":
                                    buffer.Append(_ROOT);
                                    break;
                                case "PATH":
                                    buffer.Append(HttpContext.Current.Request.Path);
                                    break;
                                case "FILE":
                                    buffer.Append(_WebPath);
                                    break;
                                default:
                                    if (parseValue.Value.StartsWith("LEFT:"))
                                    {
                                        string[] elems = parseValue.Value.Substring(5).Split(',');
                                        string trueValue;
                                        // The value already arrives as a string, so LEFT counts
                                        // characters of the shell's string form.
                                        if (shell.GetVarString(elems[0], out trueValue))
                                        {
                                            int len = System.Convert.ToInt32(elems[1]);
                                            if (len > trueValue.Length)
                                            {
                                                len = trueValue.Length;
                                            }
                                            // With trueValue "abc" and a count of 100, len is cut
                                            // to 3 and "abc" is written.
                                            buffer.Append(trueValue.Substring(0, len));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("DATE:"))
                                    {
                                        string[] elems = parseValue.Value.Substring(5).Split(',');
                                        DateTime dateTime;
                                        // DATE reads through GetVarDatetime, so the conversion to
                                        // a date is the shell's; formatting still uses elems[1] as
                                        // the DateTime format.
                                        if (shell.GetVarDatetime(elems[0], out dateTime))
                                        {
                                            buffer.Append(dateTime.ToString(elems[1]));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("HTML:"))
                                    {
                                        string valueStr;
                                        if (shell.GetVarString(parseValue.Value.Substring(5), out valueStr))
                                        {
                                            // HTML-encodes the shell value so it shows as text in
                                            // the page.
                                            buffer.Append(HttpContext.Current.Server.HtmlEncode(valueStr));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("URL:"))
                                    {
                                        string valueStr;
                                        if (shell.GetVarString(parseValue.Value.Substring(4), out valueStr))
                                        {
                                            buffer.Append(HttpContext.Current.Server.UrlEncode(valueStr));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("SQL:"))
                                    {
                                        string valueStr;
                                        if (shell.GetVarString(parseValue.Value.Substring(4), out valueStr))
                                        {
                                            buffer.Append(valueStr.Replace("'", "''"));
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("XML:"))
                                    {
                                        string valueStr;
                                        if (shell.GetVarString(parseValue.Value.Substring(4), out valueStr))
                                        {
                                            valueStr = valueStr.Replace("&", "&amp;");
                                            valueStr = valueStr.Replace("<", "&lt;");
                                            valueStr = valueStr.Replace(">", "&gt;");
                                            valueStr = valueStr.Replace("'", "&apos;");
                                            valueStr = valueStr.Replace("\"", "&quot;");
                                            buffer.Append(valueStr);
                                        }
                                    }
                                    else if (parseValue.Value.StartsWith("ROOT:"))
                                    {
                                        string valueStr;
                                        if (shell.GetVarString(parseValue.Value.Substring(5), out valueStr))
                                        {
                                            // ROOT: uses the same _ROOT as the {##ROOT#} marker.
                                            valueStr = valueStr.Replace("{##ROOT#}", _ROOT);
                                            buffer.Append(valueStr);
                                        }
                                    }

                                    break;
                            }
                        }
                        break;
                }
            }
        }

        public static XMLSRun ParseValues(XMLSShell shell, XmlNode node, ref string data, char[] operatorList)
        {
            if (data.StartsWith("@"))
            {
                if (shell.GetValueString(data, out data))
                {
                    return XMLSRun.Continue;
                }
                else
                {
                    shell.ThrowError(node, data, XError.VAR_NOT_EXISTS);
                    return XMLSRun.Error;
                }
            }

            // buffer collects the output; field_begin is the index where the pending literal or
            // name starts, and isConvert says a name is being read.
            StringBuilder buffer = new StringBuilder();
            int field_begin = 0;
            bool isConvert = false;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == '@')
                {
                    isConvert = true;
                    // The literal before '@' is flushed and the name starts after the '@', so the
                    // '@' itself is dropped.
                    buffer.Append(data.Substring(field_begin, i - field_begin));
                    field_begin = i + 1;
                }
                else
                {
                    if (isConvert)
                    {
                        // Characters not in operatorList extend the name, so a space ends a name
                        // only if operatorList contains it.
                        for (int j = 0; j < operatorList.Length; j++)
                        {
                            if (data[i] == operatorList[j])
                            {
                                string valueStr = data.Substring(field_begin, i - field_begin);
                                string value;
                                if (shell.GetVarString(valueStr, out value))
                                {
                                    buffer.Append(value);
                                }
                                else
                                {
                                    shell.ThrowError(node, valueStr, XError.VAR_NOT_EXISTS);
                                    return XMLSRun.Error;
                                }

                                // field_begin points at the operator, so it is copied with the
                                // next literal.
                                field_begin = i;

                                isConvert = false;
                                break;
                            }
                        }
                    }
                }
            }

            // A name that runs to the end of data is resolved here, since no operator closed it.
            if (isConvert)
            {
                string valueStr = data.Substring(field_begin, data.Length - field_begin);
                string value;
                if (shell.GetVarString(valueStr, out value))
                {
                    buffer.Append(value);
                }
                else
                {
                    shell.ThrowError(node, valueStr, XError.VAR_NOT_EXISTS);
                    return XMLSRun.Error;
                }
            }
            else
            {
                // Otherwise the tail after the last name, its operator included, is literal text.
                buffer.Append(data.Substring(field_begin, data.Length - field_begin));
            }

            data = buffer.ToString();
            return XMLSRun.Continue;
        }

        public static XMLSRun ParseEval(XMLSShell shell, XmlNode node, ref string data, char[] operatorList)
        {
            StringBuilder buffer = new StringBuilder();
            int field_begin = 0;
            bool isConvert = false;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == '@')
                {
                    isConvert = true;
                    buffer.Append(data.Substring(field_begin, i - field_begin));
                    field_begin = i + 1;
                }
                else
                {
                    if (isConvert == true)
                    {
                        for (int j = 0; j < operatorList.Length; j++)
                        {
                            if (data[i] == operatorList[j])
                            {
                                string valueStr = data.Substring(field_begin, i - field_begin);
                                string value;
                                if (shell.GetVarString(valueStr, out value))
                                {
                                    buffer.Append(value);
                                }
                                else
                                {
                                    shell.ThrowError(node, valueStr, XError.VAR_NOT_EXISTS);
                                    return XMLSRun.Error;
                                }

                                // As in ParseValues, the operator stays as the start of the next
                                // literal run.
                                field_begin = i;

                                isConvert = false;
                                break;
                            }
                        }
                    }
                }
            }

            // A name that reaches the end of data is resolved after the loop.
            if (isConvert)
            {
                string valueStr = data.Substring(field_begin, data.Length - field_begin);
                string value;
                if (shell.GetVarString(valueStr, out value))
                {
                    buffer.Append(value);
                }
                else
                {
                    shell.ThrowError(node, valueStr, XError.VAR_NOT_EXISTS);
                    return XMLSRun.Error;
                }
            }
            else
            {
                buffer.Append(data.Substring(field_begin, data.Length - field_begin));
            }

            data = buffer.ToString();
            return XMLSRun.Continue;
        }

        /// <summary>
        /// Rewrites the value after each comparison operator in sql and returns the new text
        /// through the ref parameter. Each value is either a quoted literal or a bare word ending
        /// at a space; a value starting with '@' is replaced by that shell variable, with its
        /// single quotes doubled. The field name to the left of the operator selects a VerifyField
        /// rule from fields, which decides how the value is written back; without a rule the value
        /// keeps the quoting it had. An unknown variable returns Error with VAR_NOT_EXISTS, and a
        /// value that must be numeric but is not returns Error with VAR_BAD.
        /// </summary>
        public static unsafe XMLSRun ParseSql(XMLSShell shell, XmlNode node, ref string sql, XMLSVerify fields)
        {
            // The node must be an XmlElement; an absent or empty connection attribute selects the
            // connection named "default".
            string connectionName = ((XmlElement)node).GetAttribute("connection");
            if (connectionName == string.Empty)
            {
                connectionName = "default";
            }

            // The provider is used only to decide how Date values are delimited.
            XMLSDbProvider dp = XMLSDbFactory.GetAt(shell.Directory, connectionName);

            StringBuilder buffer = new StringBuilder();
            int iLen = sql.Length;
            // 备份字段名
            string preField = string.Empty;

            // 值标记;
            string buildTmp = string.Empty;
            // 值有效;
            bool bFieldValid = false;

            // 值起始处;
            int iFieldLeft;
            // 开始存放值;
            int iStayLeft = 0, iStayRight;
            // sqlIndex walks the text; iStayLeft is the start of the text not yet copied to
            // buffer.
            int sqlIndex;

            fixed (char* pSql = sql)
            {
                // Example: "select * from t where id=@uid and name='@n'" with uid 7, n O'Brien and
                // fields null becomes "select * from t where id=7 and name='O''Brien'". "id" and
                // "name" are read as fields, @uid is bare and passes the numeric check, and @n is
                // quoted so it needs none.
                char* p = pSql;
                sqlIndex = 0;
                do
                {
                    // Each comparison sign starts a field-value pair: the field is found to its
                    // left and the value to its right.
                    if (p[sqlIndex] == '=' || p[sqlIndex] == '<' || p[sqlIndex] == '>')
                    {
                        // The field name is the run of characters between the nearest space on the
                        // left and the operator, so it must touch the operator: "id=@x" gives
                        // "id", while "id = @x" gives an empty name and, with the space after the
                        // operator, an empty value, leaving "@x" as plain text.
                        iFieldLeft = sqlIndex - 1;

                        for (; iFieldLeft > 0; iFieldLeft--)
                        {
                            if (p[iFieldLeft] == ' ')
                            {
                                preField = sql.Substring(iFieldLeft + 1, sqlIndex - iFieldLeft - 1);
                                break;
                            }
                        }

                        // When no space is found the scan stops at index 0, and the name is
                        // everything from the start of sql up to the operator.
                        if (iFieldLeft == 0)
                        {
                            preField = sql.Substring(iFieldLeft, sqlIndex - iFieldLeft);
                        }

                        // An operator followed by '>' or '=' is taken as two characters, such as
                        // '<>', '<=' or '>=', and both are copied before the value.
                        if (*(pSql + sqlIndex + 1) == '>' || *(pSql + sqlIndex + 1) == '=')
                        {
                            sqlIndex += 1;
                        }
                        // Copies everything from the end of the previous value through the
                        // operator unchanged.
                        buffer.Append(sql.Substring(iStayLeft, sqlIndex - iStayLeft + 1));

                        iStayRight = sqlIndex + 1;

                        // A quoted value is taken whole, spaces and doubled quotes included,
                        // without its quotes.
                        if (p[iStayRight] == '\'')
                        {
                            // bFieldValid records that the value was quoted; it later decides the
                            // output quoting and, when no rule applies, exempts the value from the
                            // numeric check.
                            bFieldValid = true;

                            for (iStayRight++; iStayRight < iLen; iStayRight++)
                            {
                                if (p[iStayRight] == '\'')
                                {
                                    // A doubled quote is an escaped quote inside the literal, so
                                    // the scan steps over both and keeps looking for the closing
                                    // quote; buildTmp keeps the doubled quotes as written.
                                    if (iStayRight + 1 < iLen && *(pSql + iStayRight + 1) == '\'')
                                    {
                                        iStayRight++;
                                        continue;
                                    }

                                    // sqlIndex + 2 skips the operator's last character and the
                                    // opening quote. In "name='ab'" the operator is at 4 and the
                                    // closing quote at 8, so the length is 8 - 4 - 2 = 2 and the
                                    // value is "ab".
                                    buildTmp = sql.Substring(sqlIndex + 2, iStayRight - sqlIndex - 2);
                                    iStayLeft = iStayRight + 1;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A bare value ends at the next space or at the end of sql; the space
                            // is not consumed and starts the next literal run.
                            bFieldValid = false;
                            while (iStayRight < iLen)
                            {
                                if (p[iStayRight] == ' ')
                                {
                                    buildTmp = sql.Substring(sqlIndex + 1, iStayRight - sqlIndex - 1);
                                    break;
                                }

                                iStayRight++;
                            }

                            // With no space after the value it runs to the end, and iStayRight
                            // equals iLen so nothing is left for the final copy.
                            if (iStayRight == iLen)
                            {
                                buildTmp = sql.Substring(sqlIndex + 1);
                            }

                            iStayLeft = iStayRight;
                        }

                        // Only a value whose text begins with '@' is a variable; other values,
                        // quoted or not, are written back as read.
                        if (buildTmp.StartsWith("@"))
                        {
                            // The looked-up value has its single quotes doubled so it can stand
                            // between quotes in SQL; O'Brien is written 'O''Brien' when quoted.
                            if (shell.GetVarString(buildTmp.Substring(1, buildTmp.Length - 1), out buildTmp))
                            {
                                buildTmp = buildTmp.Replace("'", "''");
                            }
                            else
                            {
                                shell.ThrowError(node, buildTmp, XError.VAR_NOT_EXISTS);
                                return XMLSRun.Error;
                            }
                            // A variable's value that goes into the SQL without quotes must be a
                            // number; a var rule declares the value as SQL of its own.
                            VerifyField vfVar = fields == null ? null : fields.GetVerifyField(preField);
                            // With no rule, id=@x needs a numeric value but id='@x' does not; with
                            // a Num rule both forms need one, and Text, Date or Var rules skip the
                            // check.
                            if ((vfVar == null ? !bFieldValid : vfVar.Type == VerifyType.Num) && !XMLSTagVerify.IsNumeric(buildTmp))
                            {
                                shell.ThrowError(node, preField + ":" + buildTmp, XError.VAR_BAD);
                                return XMLSRun.Error;
                            }
                        }

                        // Without any rules the value keeps the quoting it was written with.
                        if (fields == null)
                        {
                            if (bFieldValid == true)
                            {
                                buffer.Append("'" + buildTmp + "'");
                            }
                            else
                            {
                                buffer.Append(buildTmp);
                            }
                        }
                        else
                        {
                            // A rule overrides the written quoting: Text wraps the value in single
                            // quotes, Num and Var write it bare, and Date is delimited by database
                            // type.
                            VerifyField vf = fields.GetVerifyField(preField);
                            if (vf != null)
                            {
                                switch (vf.Type)
                                {
                                    case VerifyType.Text:
                                        buffer.AppendFormat("'{0}'", buildTmp);
                                        break;
                                    case VerifyType.Num:
                                        buffer.Append(buildTmp);
                                        break;
                                    case VerifyType.Date:
                                        // OleDb date literals are enclosed in '#' signs; other
                                        // providers get the value in single quotes.
                                        if (dp.DbType == XMLSDbType.OleDb)
                                        {
                                            buffer.AppendFormat("#{0}#", buildTmp);
                                        }
                                        else
                                        {
                                            buffer.AppendFormat("'{0}'", buildTmp);
                                        }
                                        break;
                                    case VerifyType.Var:
                                        buffer.Append(buildTmp);
                                        break;
                                }
                            }
                            else
                            {
                                // A field without a rule keeps the quoting it was written with, as
                                // when fields is null.
                                buffer.Append(bFieldValid ? "'" + buildTmp + "'" : buildTmp);
                            }
                        }

                        // Goes on after the value, so signs inside it are not read as operators.
                        sqlIndex = Math.Max(sqlIndex, iStayLeft - 1);
                    }

                    sqlIndex++;
                }
                while (sqlIndex < iLen);

                // The text after the last value, such as a closing clause, is copied unchanged.
                buffer.Append(sql.Substring(iStayLeft, iLen - iStayLeft));

                sql = buffer.ToString();

                return XMLSRun.Continue;
            }
        }

        /// <summary>
        /// Runs a function from another shell file and returns the output it produced. exec has the
        /// form path.function or path.function:values: dots separate folders, the last part names
        /// the function, and the optional comma-separated values follow the first ':'. For example
        /// "user.list.show:1,2" loads user/list.xmls.config under curPath, looks up show, and binds
        /// its var names to "1" and "2". A leading '~' leaves curPath out of the path passed to
        /// GetShellFilePath.
        /// </summary>
        public static string ExecShell(string exec, string shell, string curPath)
        {
            string shellField;
            string fileName;
            string shellPath;
            int nIndex = exec.IndexOf(':');
            // nIndex > 0 means a ':' at position 0 is not a separator, and then the whole text is
            // the file name.
            if (nIndex > 0)
            {
                fileName = exec.Substring(0, nIndex);
                shellField = exec.Substring(nIndex + 1, exec.Length - nIndex - 1);
            }
            else
            {
                fileName = exec;
                shellField = null;
            }

            shellPath = string.Empty;
            string[] items = fileName.Split('.');
            // At least a path and a function name are needed; a name with no dot returns an empty
            // string without running anything.
            if (items.Length < 2)
            {
                return string.Empty;
            }

            int nControl;

            // All parts but the last two are folders joined with '/', and the second-last is the
            // file name without extension: items user, list, show give "user/list".
            for (nControl = 0; nControl < items.Length - 2; nControl++)
            {
                shellPath += items[nControl] + "/";
            }

            shellPath += items[items.Length - 2];

            // A new engine gives the child shell its own function table and output buffer, so the
            // returned text holds only this call's output.
            XMLSEngine engine = new XMLSEngine();
            XMLSShell childShell = new XMLSShell(engine, shell);
            if (shellPath.StartsWith("~"))
            {
                // The '~' stays on the first folder name, so Substring(1) removes it before the
                // path is built.
                childShell.LoadXmlFile(XMLSFile.GetShellFilePath(shell, shellPath.Substring(1) + ".xmls.config"));
                childShell.FilePath = shellPath.Substring(1) + ".xmls";
            }
            else
            {
                childShell.LoadXmlFile(XMLSFile.GetShellFilePath(shell, curPath + shellPath + ".xmls.config"));
                childShell.FilePath = curPath + shellPath + ".xmls";
            }

            XMLSFunc execFunction;
            // An unknown function name is reported with error code 2, and the text already in the
            // engine's output buffer is returned.
            if (engine.Function.TryGetValue(items[items.Length - 1], out execFunction) == false)
            {
                childShell.ThrowError(null, "method:" + items[items.Length - 1], 2);
                return engine.OutBuffer.ToString();
            }

            if (shellField != null)
            {
                // The function's var attribute lists its parameter names, matched by position to
                // the passed values; values passed to a function without a var attribute are
                // ignored.
                string shellVar = ((XmlElement)execFunction.Node).GetAttribute("var");
                if (shellVar != string.Empty)
                {
                    string[] childVarN = shellVar.Split(',');
                    string[] parentVarN = shellField.Split(',');
                    // Differing counts are reported with error code 8 and the function is not run.
                    if (parentVarN.Length != childVarN.Length)
                    {
                        childShell.ThrowError(execFunction.Node, "var:" + shellVar, 8);
                        return engine.OutBuffer.ToString();
                    }

                    for (int i = 0; i < childVarN.Length; i++)
                    {
                        // Values are bound as strings into the child's variable table before the
                        // function body runs.
                        childShell.VarTable[childVarN[i]] = parentVarN[i];
                    }
                }
            }

            // The function node is run by ParseXml, and the text the engine collected is returned.
            childShell.ParseXml(execFunction.Node);

            return engine.OutBuffer.ToString();
        }

        /// <summary>
        /// Reads an included file and expands it with ParseHtml, returning the expanded text. The
        /// string table passed is empty, so plain {#name#} markers and the table-based HTML:, URL:,
        /// TEXT: and ROOT: forms in the included file write nothing, while ROOT, PATH, FILE, shell
        /// calls and nested includes still work. A leading '~' leaves curPath out; otherwise the
        /// name is taken relative to curPath.
        /// </summary>
        public static string ExecInclude(string fileName, string shellName, string curPath)
        {
            Dictionary<string, string> innerTable = new Dictionary<string, string>();
            StringBuilder buffer = new StringBuilder();
            if (fileName.StartsWith("~"))
            {
                fileName = fileName.Substring(1);

                string includeFilePath = XMLSFile.GetShellFilePath(shellName, fileName);
                string text;
                XMLSFile.OpenTextFile(includeFilePath, null, out text);
                // The path given to ParseHtml becomes its filePath, whose folder is the curPath
                // for links and nested includes inside the included file.
                XMLSTextParse.ParseHtml(fileName, shellName, ref text, innerTable, buffer);
            }
            else
            {
                string includeFilePath = XMLSFile.GetShellFilePath(shellName, curPath + fileName);
                string text;
                XMLSFile.OpenTextFile(includeFilePath, null, out text);
                // Passing curPath + fileName keeps relative links in the included file resolved
                // from its own folder.
                XMLSTextParse.ParseHtml(curPath + fileName, shellName, ref text, innerTable, buffer);
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Copies htmlData into Buffer while expanding markers and rewriting link attributes inside
        /// tags. Markers are {#name#} from stringTable, {##...#} for ROOT, PATH, FILE and the
        /// HTML:, URL:, TEXT: and ROOT: forms, {#!...#} for ExecShell and {#@...#} for ExecInclude,
        /// expanded both inside and outside tags. Inside a tag each double-quoted href, src or
        /// background value is found by IsHtmlArrribute, classified by GetConvertType and then
        /// pointed at the current request path or prefixed with the file's web folder. unHandle
        /// marks the start of input not yet copied, and each expansion first flushes the text
        /// before it.
        /// </summary>
        public static unsafe void ParseHtml(string filePath, string shellDirectory, ref string htmlData, Dictionary<string, string> stringTable, StringBuilder Buffer)
        {
            int htmlLen = htmlData.Length;
            // 此目录相对于主机名的路径
            string webPath = XMLSGlobal.ApplicationPath + XMLSFile.GetShellWebPath(shellDirectory);
            string curPath, strParam, value;
            int n;
            int len;

            string urlHref;
            // curPath is the folder of filePath with its trailing '/', as "news/" for
            // "news/index.html"; a path with no '/' after its first character has an empty
            // curPath.
            if (filePath.LastIndexOf("/") > 0)
            {
                curPath = filePath.Substring(0, filePath.LastIndexOf("/") + 1);
                // urlHref is the web folder of the file, used as the prefix for resource links.
                urlHref = webPath + curPath;
            }
            else
            {
                curPath = string.Empty;
                urlHref = webPath;
            }

            // Page links become the current request path plus a query parameter whose value is the
            // target's path inside the shell.
            string urlAccess = HttpContext.Current.Request.Path + "?" + XMLSGlobal.QueryXmls + "=";

            fixed (char* pHtml = htmlData)
            {
                bool inTag = false;
                int convertType;
                char* pSrcStep = pHtml;
                char* pSrcEnd = pSrcStep + htmlData.Length;
                int t;
                int unHandle = 0;
                do
                {
                    // '<' opens a tag; attribute rewriting happens only while inTag is set, and
                    // '>' clears it.
                    if (*pSrcStep == '<')
                    {
                        inTag = true;
                    }
                    else if (*pSrcStep == '{')
                    {
                        // Markers are tested before the tag state, so markers inside attribute
                        // values are expanded too.
                        if (*(pSrcStep + 1) == '#')
                        {
                            // Flushes the text between the last handled point and the marker.
                            Buffer.Append(htmlData.Substring(unHandle, System.Convert.ToInt32(pSrcStep - pHtml) - unHandle));

                            if (*(pSrcStep + 2) == '#')
                            {
                                pSrcStep += 3;
                                convertType = 1;
                            }
                            else if (*(pSrcStep + 2) == '!')
                            {
                                pSrcStep += 3;
                                convertType = 2;
                            }
                            else if (*(pSrcStep + 2) == '@')
                            {
                                pSrcStep += 3;
                                convertType = 3;
                            }
                            else
                            {
                                pSrcStep += 2;
                                convertType = 0;
                            }

                            char* pParamStep = pSrcStep;
                            while (pParamStep < pSrcEnd)
                            {
                                if (*pParamStep == '}' && *(pParamStep - 1) == '#')
                                {
                                    strParam = htmlData.Substring(System.Convert.ToInt32(pSrcStep - pHtml), System.Convert.ToInt32(pParamStep - pSrcStep - 1));
                                    switch (convertType)
                                    {
                                        case 0:
                                            // A name missing from stringTable writes nothing.
                                            if (stringTable.TryGetValue(strParam, out value))
                                            {
                                                Buffer.Append(value);
                                            }

                                            break;
                                        case 1:
                                            if (strParam == "ROOT")
                                            {
                                                Buffer.Append(webPath);
                                            }
                                            else if (strParam == "PATH")
                                            {
                                                Buffer.Append(HttpContext.Current.Request.Path);
                                            }
                                            else if (strParam == "FILE")
                                            {
                                                // FILE writes the filePath passed in, not a web
                                                // path.
                                                Buffer.Append(filePath);
                                            }
                                            else if (strParam.StartsWith("HTML:"))
                                            {
                                                if (stringTable.TryGetValue(strParam.Substring(5), out value))
                                                {
                                                    Buffer.Append(HttpContext.Current.Server.HtmlEncode(value));
                                                }
                                            }
                                            else if (strParam.StartsWith("URL:"))
                                            {
                                                if (stringTable.TryGetValue(strParam.Substring(4), out value))
                                                {
                                                    Buffer.Append(HttpContext.Current.Server.UrlEncode(value));
                                                }
                                            }
                                            else if (strParam.StartsWith("TEXT:"))
                                            {
                                                if (stringTable.TryGetValue(strParam.Substring(5), out value))
                                                {
                                                    // TEXT: turns each CRLF pair into <br/> so line
                                                    // breaks show in HTML; a lone line feed is left as
                                                    // it is.
                                                    Buffer.Append(value.Replace("\r\n", "<br/>"));
                                                }
                                            }

                                            // ROOT: replaces the {##ROOT#} text inside the table
                                            // value with webPath.
                                            if (strParam.StartsWith("ROOT:"))
                                            {
                                                if (stringTable.TryGetValue(strParam.Substring(5), out value))
                                                {
                                                    Buffer.Append(value.Replace("{##ROOT#}", webPath));
                                                }
                                            }

                                            break;
                                        case 2:
                                            // ExecShell runs with this file's curPath, so relative
                                            // shell paths resolve from the template's folder.
                                            Buffer.Append(ExecShell(strParam, shellDirectory, curPath));
                                            break;
                                        case 3:
                                            // The included text is expanded by a recursive
                                            // ParseHtml call and appended as it is.
                                            Buffer.Append(ExecInclude(strParam, shellDirectory, curPath));
                                            break;
                                    }

                                    // Skips past the closing '}', so the marker text itself is
                                    // never copied.
                                    unHandle = System.Convert.ToInt32(pParamStep - pHtml) + 1;
                                    break;
                                }

                                pParamStep++;
                            }

                            // If no closing '#}' was found, pParamStep has reached pSrcEnd and the
                            // scan ends.
                            pSrcStep = pParamStep;
                        }
                    }
                    else if (inTag)
                    {
                        if (*pSrcStep == '>')
                        {
                            inTag = false;
                        }
                        else
                        {
                            // t is the length of a ' href="', ' src="' or ' background="' prefix
                            // at this space, or 0; after skipping it, pSrcStep is on the first
                            // character of the value.
                            if ((t = IsHtmlArrribute(pSrcStep, pSrcEnd)) > 0)
                            {
                                pSrcStep += t;
                                // GetConvertType decides from the value: 0 keeps it, 1 drops a
                                // leading '@', 2 makes a page link through urlAccess, and 3
                                // prefixes urlHref; n counts '../' segments.
                                switch (GetConvertType(pSrcStep, pSrcEnd, out n))
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        // Copies up to the '@' and moves unHandle past it, so
                                        // href="@a.html" is written as href="a.html" with no
                                        // further rewriting.
                                        len = System.Convert.ToInt32(pSrcStep - pHtml) - unHandle;
                                        Buffer.Append(htmlData.Substring(unHandle, len));
                                        unHandle += len + 1;
                                        break;
                                    case 2:
                                        len = System.Convert.ToInt32(pSrcStep - pHtml) - unHandle;
                                        Buffer.Append(htmlData.Substring(unHandle, len));
                                        // n * 3 skips the '../' segments, which are replaced by
                                        // moving curPath up n folders.
                                        unHandle += len + n * 3;
                                        if (n > 0)
                                        {
                                            strParam = curPath;
                                            for (; n > 0; n--)
                                            {
                                                // Each pass removes the last folder: "news/sub/"
                                                // becomes "news/", and an empty path stays empty. So
                                                // "../a.html" in "news/sub/x.html" becomes urlAccess
                                                // + "news/" followed by the remaining "a.html".
                                                strParam = strParam.Substring(0, strParam.TrimEnd('/').LastIndexOf("/") + 1);
                                            }

                                            Buffer.Append(urlAccess + strParam);
                                        }
                                        else
                                        {
                                            // With no '../' the link is taken relative to the
                                            // current file's folder.
                                            Buffer.Append(urlAccess + curPath);
                                        }

                                        break;
                                    case 3:
                                        len = System.Convert.ToInt32(pSrcStep - pHtml) - unHandle;
                                        Buffer.Append(htmlData.Substring(unHandle, len));
                                        // Trims urlHref the same way, yielding a web path: with
                                        // urlHref "/w/news/" the value "../img/a.png" becomes
                                        // "/w/" followed by "img/a.png".
                                        unHandle += len + n * 3;
                                        if (n > 0)
                                        {
                                            strParam = urlHref;
                                            for (; n > 0; n--)
                                            {
                                                strParam = strParam.Substring(0, strParam.TrimEnd('/').LastIndexOf("/") + 1);
                                            }

                                            Buffer.Append(strParam);
                                        }
                                        else
                                        {
                                            Buffer.Append(urlHref);
                                        }

                                        break;
                                }
                            }
                        }
                    }

                    pSrcStep++;
                } while (pSrcStep < pSrcEnd);

                // Copies what remains after the last marker or rewritten value.
                Buffer.Append(htmlData.Substring(unHandle, htmlLen - unHandle));
            }
        }

        /// <summary>
        /// Checks whether the text at pStart is a space followed by href=", src=" or background=",
        /// letters in any case, with '=' and the double quote directly after the name. It returns
        /// the number of characters to skip to reach the value: 7, 6 or 13, counting the space, the
        /// name, '=' and the quote. A value starting with '{' returns 0 so a marker-valued link is
        /// left for marker expansion, and single-quoted or unquoted values never match.
        /// </summary>
        public static unsafe int IsHtmlArrribute(char* pStart, char* pEnd)
        {
            if (*pStart != ' ')
            {
                return 0;
            }

            pStart++;

            // The first letter picks which attribute name to compare; every letter is matched in
            // either case.
            if (*pStart == 'h' || *pStart == 'H')
            {
                // Guards the lookahead against the end of the text before reading further
                // characters.
                if (pStart + 5 > pEnd)
                {
                    return 0;
                }

                if (*(++pStart) == 'r' || *pStart == 'R')
                {
                    if (*(++pStart) == 'e' || *pStart == 'E')
                    {
                        if (*(++pStart) == 'f' || *pStart == 'F')
                        {
                            if (*(++pStart) == '=')
                            {
                                if (*(++pStart) == '"')
                                {
                                    if (*(++pStart) == '{')
                                    {
                                        return 0;
                                    }

                                    // 7 covers the space, "href", '=' and the quote.
                                    return 7;
                                }
                            }
                        }
                    }
                }
            }
            else if (*pStart == 's' || *pStart == 'S')
            {
                if (pStart + 4 > pEnd)
                {
                    return 0;
                }

                if (*(++pStart) == 'r' || *pStart == 'R')
                {
                    if (*(++pStart) == 'c' || *pStart == 'C')
                    {
                        if (*(++pStart) == '=')
                        {
                            if (*(++pStart) == '"')
                            {
                                if (*(++pStart) == '{')
                                {
                                    return 0;
                                }

                                // 6 covers the space, "src", '=' and the quote.
                                return 6;
                            }
                        }
                    }
                }
            }
            else if (*pStart == 'b' || *pStart == 'B')
            {
                if (pStart + 11 > pEnd)
                {
                    return 0;
                }

                if (*(++pStart) == 'a' || *pStart == 'A')
                {
                    if (*(++pStart) == 'c' || *pStart == 'C')
                    {
                        if (*(++pStart) == 'k' || *pStart == 'K')
                        {
                            if (*(++pStart) == 'g' || *pStart == 'G')
                            {
                                if (*(++pStart) == 'r' || *pStart == 'R')
                                {
                                    if (*(++pStart) == 'o' || *pStart == 'O')
                                    {
                                        if (*(++pStart) == 'u' || *pStart == 'U')
                                        {
                                            if (*(++pStart) == 'n' || *pStart == 'N')
                                            {
                                                if (*(++pStart) == 'd' || *pStart == 'D')
                                                {
                                                    if (*(++pStart) == '=')
                                                    {
                                                        if (*(++pStart) == '"')
                                                        {
                                                            if (*(++pStart) == '{')
                                                            {
                                                                return 0;
                                                            }

                                                            // 13 covers the space, "background", '=' and the
                                                            // quote.
                                                            return 13;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Classifies a link value from its first character, scanning up to the closing double
        /// quote or pEnd. It returns 0 to keep the link when the value starts with '/' or '?' or
        /// holds a ':' (as in http: or mailto:) before any page extension, 1 when it starts with
        /// '@', 2 when '.html' or '.xmls' comes first, and 3 otherwise, an empty value included.
        /// nCx counts the '../' segments met on the way.
        /// </summary>
        public static unsafe int GetConvertType(char* pStart, char* pEnd, out int nCx)
        {
            nCx = 0;

            if (*pStart == '/')
            {
                return 0;
            }
            else if (*pStart == '?')
            {
                return 0;
            }
            else if (*pStart == '@')
            {
                return 1;
            }

            // The scan stops at the closing quote, so text after the attribute value is not
            // examined.
            while (pStart < pEnd && *pStart != '"')
            {
                if (*pStart == ':')
                {
                    return 0;
                }
                else if (*pStart == '.')
                {
                    pStart++;
                    if (pStart < pEnd)
                    {
                        if (*pStart == '.')
                        {
                            // A '../' counts one level, and the loop below counts directly
                            // following '../' groups: "../../a.html" gives nCx 2.
                            if (++pStart < pEnd && *pStart == '/')
                            {
                                nCx++;
                                while (pStart + 3 < pEnd)
                                {
                                    if (*(pStart + 1) != '.' || *(pStart + 2) != '.' || *(pStart + 3) != '/')
                                    {
                                        break;
                                    }

                                    pStart += 3;
                                    nCx++;
                                }
                            }
                        }
                        else if (*pStart == 'h' || *pStart == 'H')
                        {
                            // Only the full extension '.html' matches here, letters in any case.
                            if (pStart + 4 < pEnd)
                            {
                                if (*(++pStart) == 't' || *pStart == 'T')
                                {
                                    if (*(++pStart) == 'm' || *pStart == 'M')
                                    {
                                        if (*(++pStart) == 'l' || *pStart == 'L')
                                        {
                                            return 2;
                                        }
                                    }
                                }
                            }
                        }
                        else if (*pStart == 'x' || *pStart == 'X')
                        {
                            // '.xmls' is the other page extension; '.xml' alone does not match.
                            if (pStart + 4 < pEnd)
                            {
                                if (*(++pStart) == 'm' || *pStart == 'M')
                                {
                                    if (*(++pStart) == 'l' || *pStart == 'L')
                                    {
                                        if (*(++pStart) == 's' || *pStart == 'S')
                                        {
                                            return 2;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                pStart++;
            }

            // No page extension and no ':' were found: a resource path to be prefixed with the
            // file's web folder.
            return 3;
        }

        /// <summary>
        /// Expands the markers of htmlData into Buffer in one pass against the shell's variables,
        /// without building tokens or rewriting links. It follows the marker rules of the instance
        /// overload for a shell, except that ROOT comes from shell.Directory and FILE from the
        /// FilePath of the shell GetTopShell returns. {#!...#} markers are dropped and write
        /// nothing, and there is no include form.
        /// </summary>
        public static unsafe void ParseText(XMLSShell shell, ref string htmlData, StringBuilder Buffer)
        {
            // 此目录相对于主机名的路径
            string webPath = XMLSGlobal.ApplicationPath + XMLSFile.GetShellWebPath(shell.Directory);
            string outText, strParam;
            string resPath = shell.GetTopShell().FilePath;
            fixed (char* pHtml = htmlData)
            {
                char* pSrcStep = pHtml;
                char* pSrcEnd = pSrcStep + htmlData.Length;
                int unHandle = 0;
                char* pParamStep;
                int convertType = 0;
                do
                {
                    if (*pSrcStep == '{' && *(pSrcStep + 1) == '#')
                    {
                        // Flushes the literal text before the marker.
                        Buffer.Append(htmlData.Substring(unHandle, System.Convert.ToInt32(pSrcStep - pHtml) - unHandle));

                        if (*(pSrcStep + 2) == '#')
                        {
                            pSrcStep += 3;
                            convertType = 1;
                        }
                        else if (*(pSrcStep + 2) == '!')
                        {
                            pSrcStep += 3;
                            convertType = 2;
                        }
                        else
                        {
                            pSrcStep += 2;
                            convertType = 0;
                        }

                        pParamStep = pSrcStep;
                        while (pParamStep < pSrcEnd)
                        {
                            if (*pParamStep == '}' && *(pParamStep - 1) == '#')
                            {
                                strParam = htmlData.Substring(System.Convert.ToInt32(pSrcStep - pHtml), System.Convert.ToInt32(pParamStep - pSrcStep - 1));
                                string[] field;
                                int len;
                                DateTime datetime;
                                switch (convertType)
                                {
                                    case 0:
                                        // An unknown variable writes nothing.
                                        if (shell.GetVarString(strParam, out outText))
                                        {
                                            Buffer.Append(outText);
                                        }

                                        break;
                                    case 1:
                                        {
                                            if (strParam == "ROOT")
                                            {
                                                Buffer.Append(webPath);
                                            }
                                            else if (strParam == "PATH")
                                            {
                                                Buffer.Append(HttpContext.Current.Request.Path);
                                            }
                                            else if (strParam == "FILE")
                                            {
                                                Buffer.Append(resPath);
                                            }
                                            else if (strParam.StartsWith("LEFT:"))
                                            {
                                                field = strParam.Substring(5).Split(',');
                                                if (shell.GetVarString(field[0], out outText))
                                                {
                                                    // A count larger than the value is cut to its
                                                    // length, so LEFT:name,100 on "abc" writes "abc".
                                                    len = System.Convert.ToInt32(field[1]);
                                                    if (len > outText.Length)
                                                    {
                                                        len = outText.Length;
                                                    }

                                                    Buffer.Append(outText.Substring(0, len));
                                                }
                                            }
                                            else if (strParam.StartsWith("DATE:"))
                                            {
                                                field = strParam.Substring(5).Split(',');
                                                if (shell.GetVarDatetime(field[0], out datetime))
                                                {
                                                    // Only the text between the first two commas is used
                                                    // as the format.
                                                    Buffer.Append(datetime.ToString(field[1]));
                                                }
                                            }
                                            else if (strParam.StartsWith("HTML:"))
                                            {
                                                if (shell.GetVarString(strParam.Substring(5), out outText))
                                                {
                                                    Buffer.Append(HttpContext.Current.Server.HtmlEncode(outText));
                                                }
                                            }
                                            else if (strParam.StartsWith("URL:"))
                                            {
                                                if (shell.GetVarString(strParam.Substring(4), out outText))
                                                {
                                                    Buffer.Append(HttpContext.Current.Server.UrlEncode(outText));
                                                }
                                            }
                                            else if (strParam.StartsWith("SQL:"))
                                            {
                                                if (shell.GetVarString(strParam.Substring(4), out outText))
                                                {
                                                    Buffer.Append(outText.Replace("'", "''"));
                                                }
                                            }
                                            else if (strParam.StartsWith("XML:"))
                                            {
                                                if (shell.GetVarString(strParam.Substring(4), out outText))
                                                {
                                                    outText = outText.Replace("&", "&amp;");
                                                    outText = outText.Replace("<", "&lt;");
                                                    outText = outText.Replace(">", "&gt;");
                                                    outText = outText.Replace("'", "&apos;");
                                                    outText = outText.Replace("\"", "&quot;");
                                                    Buffer.Append(outText);
                                                }
                                            }
                                            else if (strParam.StartsWith("ROOT:"))
                                            {
                                                if (shell.GetVarString(strParam.Substring(5), out outText))
                                                {
                                                    outText = outText.Replace("{##ROOT#}", webPath);
                                                    Buffer.Append(outText);
                                                }
                                            }
                                        }
                                        break;
                                    // Shell calls are not run here; the marker is dropped.
                                    case 2:
                                        break;
                                }

                                // Moves past the '}' so the marker text is not copied.
                                unHandle = System.Convert.ToInt32(pParamStep - pHtml) + 1;
                                break;
                            }

                            pParamStep++;
                        }

                        pSrcStep = pParamStep;
                    }

                    pSrcStep++;
                }
                while (pSrcStep < pSrcEnd);

                // Copies the text after the last marker.
                Buffer.Append(htmlData.Substring(unHandle, htmlData.Length - unHandle));
            }
        }
    }
}
