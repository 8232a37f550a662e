/*
 * Turns XMLS template nodes into HTML form markup and stores the result in script variables.
 * ParseXml reads a node's "method" attribute and hands the node to one of six builders. Each
 * builder looks up an optional "format" variable holding an XMLSTextParse, walks the node's
 * attributes in document order, evaluates them through the shell and collects HTML-encoded
 * attributes in a StringBuilder before closing the tag. The finished text is then either written
 * to shell.VarTable under the "name" attribute or appended to the existing variable named by
 * "appendTo". With a format, the tag is placed in a Hashtable under "HTML" together with routed
 * attributes, and the text produced by the format's ParseText is what gets stored.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Xml;
using System.Web;

namespace XMLS
{
    ///***********************************************************///
    ///*                        XMLSTagHtml类                    *///
    ///*                                                         *///
    ///*  功能:解析Html相关Tag方法                                *///
    ///*  功能:解析XML模板文件<html>相关结构                      *///
    ///*  功能:创建Html Tag                                      *///
    ///*                                                         *///
    ///***********************************************************///
    public class XMLSTagHtml
    {
        #region 运行接口
        /// <summary>
        /// Dispatches one template node by its "method" attribute to the matching HTML control
        /// builder; an unknown or missing method emits nothing and returns Continue, so the script
        /// keeps running.
        /// </summary>
        public static XMLSRun ParseXml(XMLSShell shell, XmlNode node)
        {
            // The cast assumes an element node. GetAttribute returns the empty string when
            // "method" is absent, and that case falls to the default branch, which leaves every
            // script variable untouched.
            string method = ((XmlElement)node).GetAttribute("method");

            switch (method)
            {
                case "tag":
                    // The element name comes from the "tagName" attribute. TagMethodTag skips that
                    // attribute while copying attributes, so it is not repeated as an HTML
                    // attribute on the element.
                    return TagMethodTag(shell, node, ((XmlElement)node).GetAttribute("tagName"));
                    
                // The five input kinds text, password, button, submit and hidden share one builder
                // and differ only in the type string written into the tag.
                case "text":
                    return TagMethodInput(shell, node, "text");
                    
                case "password":
                    return TagMethodInput(shell, node, "password");
                    
                case "button":
                    return TagMethodInput(shell, node, "button");
                    
                case "submit":
                    return TagMethodInput(shell, node, "submit");

                case "hidden":
                    return TagMethodInput(shell, node, "hidden");
                    
                // Image buttons have their own builder because name, value and src are collected
                // first and written at the end of the tag, after all other attributes.
                case "imageButton":
                    return TagMethodImageButton(shell, node);
                    
                // "textarea" renders the evaluated "value" as element content instead of as a
                // value attribute.
                case "textarea":
                    return TagMethodText(shell, node);
                    
                case "select":
                    return TagMethodSelect(shell, node);
                    
                // Radio and check share one builder. Here "check" is translated to the HTML type
                // name "checkbox", while "radio" is passed through unchanged.
                case "radio":
                    return TagMethodCheckRadio(shell, node, "radio");
                    
                case "check":
                    return TagMethodCheckRadio(shell, node, "checkbox");
                    
                default:
                    return XMLSRun.Continue;
            }
        }
        #endregion

        #region 处理子方法

        #region 按钮Tag
        /// <summary>
        /// Builds an &lt;input&gt; of the given type. The result goes to the variable named by
        /// "name", unless "appendTo" is given, in which case it is appended to that existing
        /// variable instead.
        /// </summary>
        public static XMLSRun TagMethodInput(XMLSShell shell, XmlNode node, string inputType)
        {
            string theValue;
            object returnValue;
            // An empty asvarName later means "append nowhere". An appendTo attribute whose value
            // is the empty string therefore behaves exactly like a missing appendTo, and the
            // result goes to the "name" variable.
            string asvarName = string.Empty;
            string theName = null;
            string varName = string.Empty;

            // GetAttribute yields the empty string for a missing attribute, so the test below is
            // the only check for whether a format was requested; format="" counts as no format.
            string format = ((XmlElement)node).GetAttribute("format");
            XMLSTextParse textParse = null;
            Hashtable varMap = null;

            // A format must name an existing XMLSTextParse variable; a missing variable is error 1
            // and any other type is error 3, both before any markup is built.
            if (format != string.Empty)
            {
                if (!shell.GetVar(format, out returnValue))
                {
                    return shell.Error(node, format, XError.VAR_NOT_EXISTS);
                }
                if (returnValue is XMLSTextParse)
                {
                    textParse = (XMLSTextParse)returnValue;
                }
                else
                {
                    // The message for a wrongly typed format carries the prefix "format:", while a
                    // missing format variable above reports only the bare variable name.
                    return shell.Error(node, "format:" + format, XError.VAR_FORMAT);
                }
                // varMap is created only together with textParse. Later code therefore treats
                // varMap != null and textParse != null as the same condition.
                varMap = new Hashtable();
            }

            StringBuilder varValue = new StringBuilder();
            // inputType is written without encoding; its value is one of the fixed strings chosen
            // in ParseXml.
            varValue.Append("<input type=\"" + inputType + "\"");

            XmlAttributeCollection attributes = node.Attributes;
            
            // Attributes are emitted in document order, so the HTML attribute order follows the
            // template. Any attribute that fails to evaluate aborts the whole node with nothing
            // stored.
            foreach (XmlAttribute attribute in attributes)
            {
                switch (attribute.Name)
                {
                    case "name":
                        // "name" is never rendered; it only chooses the VarTable key. If
                        // "appendTo" is also present, appendTo wins and this name is ignored.
                        varName = attribute.Value;
                        break;
                       
                    case "appendTo":
                        asvarName = attribute.Value;
                        break;
                       
                    // "theName" supplies the HTML name attribute, because the plain "name"
                    // attribute is taken as the target variable name.
                    case "theName":
                        if (!shell.GetValueString(attribute.Value, out theName)) {
                            return shell.Error(node,"theName" + attribute.Name,XError.VAR_NOT_EXISTS);
                        }
                        // HtmlEncode escapes &, <, > and double quotes, so the evaluated name is
                        // written as text inside the quoted attribute.
                        varValue.Append(" name=\"" + HttpUtility.HtmlEncode(theName) + "\"");
                        break;
                    case "value":
                        if (!shell.GetValueString(attribute.Value, out theValue)) {
                            return shell.Error(node, "value:" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        // Because "value" has its own case, it is always rendered inline, even
                        // when the format template knows a "value" key. Only attributes that reach
                        // the default branch can be routed into varMap.
                        varValue.Append(" value=\"" + HttpUtility.HtmlEncode(theValue) + "\"");
                        break;
                    // These control attributes are consumed by the engine and must not leak into
                    // the markup.
                    case "method":
                        break;
                       
                    case "format":
                        break;
                        
                    default:
                        // GetValueString evaluates the raw attribute text through the shell. When
                        // it returns false, the node is aborted with error 1, and the message is
                        // the attribute name and raw value joined by a colon.
                        if (shell.GetValueString(attribute.Value, out theValue))
                        {
                            // When a format is active, attributes the format template knows are
                            // routed into its map rather than rendered inline, so the template
                            // decides where they appear.
                            if (textParse != null && textParse.Contains(attribute.Name))
                            {
                                // Routed attributes are stored as evaluated, without HtmlEncode,
                                // whereas attributes rendered inline below are encoded.
                                varMap[attribute.Name] = theValue;
                            }
                            else
                            {
                                // Example: size="10" evaluating to 10 adds ` size="10"` with a
                                // leading space, matching the leading space of the fixed name and
                                // value attributes.
                                varValue.Append(" "+attribute.Name + "=\"" + HttpUtility.HtmlEncode(theValue) + "\"");
                            }
                        }
                        else
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        break;
                }
            }

            // The tag is always closed self-closing after the attributes, so the output has the
            // shape <input type="..." .../> however many attributes there are.
            varValue.Append("/>");

            // The finished tag is exposed to the format template under the key "HTML".
            if (textParse!=null)
            {
                // This assignment runs after the attribute loop, so an attribute named "HTML" that
                // was routed into the map is overwritten by the finished tag. The tag stored here
                // holds only the attributes rendered inline; the routed ones are not in it.
                varMap["HTML"] = varValue.ToString();
            }
            
            // The appendTo target is looked up only now, after the markup is complete. A missing
            // target therefore fails only after every attribute has already been evaluated.
            if (asvarName != string.Empty)
            {
                // appendTo requires the target variable to already exist; otherwise this is error
                // 1 and nothing is written.
                if (shell.GetVar(asvarName, out returnValue))
                {
                    // A StringBuilder target is appended to in place, so every holder of that
                    // builder sees the change.
                    if (returnValue is StringBuilder)
                    {
                        if (textParse != null)
                        {
                            // With a format, the builder in VarTable is handed to ParseText
                            // together with the map, and the same builder object stays in
                            // VarTable, so no reassignment is needed afterwards.
                            textParse.ParseText(varMap, (StringBuilder)returnValue);
                        }
                        else
                        {
                            ((StringBuilder)returnValue).Append(varValue.ToString());
                        }
                    }
                    else
                    {
                        // Any other target value is converted with StringBuilder.Append(object)
                        // and stored back as a string, which replaces the original value and its
                        // type.
                        if (textParse != null)
                        {
                            // The old value is placed in a fresh builder first, so the format
                            // output comes after it; the combined text then replaces the variable.
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            textParse.ParseText(varMap, newBuilder);
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                        else
                        {
                            // Example: a target holding the integer 5, with no format, becomes the
                            // string "5<input type="text" .../>". Later appendTo calls on it see a
                            // string, not a number.
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            newBuilder.Append(varValue.ToString());
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                    }
                }
                else
                {
                    return shell.Error(node,"appendTo:"+asvarName,XError.VAR_NOT_EXISTS);
                }
            }
            else
            {
                // Without appendTo, the variable named by "name" is overwritten. If "name" is
                // absent too, the key is the empty string.
                if (varMap != null)
                {
                    StringBuilder bulider = new StringBuilder();
                    textParse.ParseText(varMap, bulider);
                    // A non-null varMap means a format was given. The stored value is then
                    // whatever ParseText writes for the map, not varValue itself.
                    shell.VarTable[varName] = bulider.ToString();
                }
                else
                {
                    // Example: name="box" theName="q" with method "text" stores <input type="text"
                    // name="q"/> in VarTable["box"] and replaces any earlier value of box.
                    shell.VarTable[varName] = varValue.ToString();
                }
            }
            // Every success path ends here with Continue; only shell.Error results leave the
            // method early.
            return XMLSRun.Continue;
        }
        #endregion

        #region 任意的html标记
        /// <summary>
        /// Builds an arbitrary element named tagType. Like the other builders, it stores the result
        /// in the variable named by "name", or appends it to the one named by "appendTo".
        /// </summary>
        public static XMLSRun TagMethodTag(XMLSShell shell, XmlNode node, string tagType)
        {
            string theValue;
            string asvarName = string.Empty;
            object returnValue;
            string varName = string.Empty;
            // theName serves as scratch output for theName, theMethod, the URL attributes and the
            // default branch. Its value after the loop is not used.
            string theName = string.Empty;

            string format = ((XmlElement)node).GetAttribute("format");
            XMLSTextParse textParse = null;
            Hashtable varMap = null;

            // The format lookup follows the same rules as the other builders: a missing variable
            // gives error 1, a value that is not an XMLSTextParse gives error 3, and varMap exists
            // only when textParse does.
            if (format != string.Empty)
            {
                if (!shell.GetVar(format, out returnValue))
                {
                    return shell.Error(node, format, XError.VAR_NOT_EXISTS);
                }
                if (returnValue is XMLSTextParse)
                {
                    textParse = (XMLSTextParse)returnValue;
                }
                else
                {
                    return shell.Error(node, "format:" + format, XError.VAR_FORMAT);
                }
                varMap = new Hashtable();
            }
            

            StringBuilder varValue = new StringBuilder();
            // The opening has no trailing space; each attribute below supplies its own leading
            // space.
            varValue.Append("<" + tagType);

            XmlAttributeCollection attributes = node.Attributes;
            
            foreach (XmlAttribute attribute in attributes)
            {
                // Attribute names are compared case-sensitively, so spellings such as "Name" or
                // "HREF" fall to the default branch and are rendered as ordinary attributes,
                // without GetWebPath.
                string attributeName = attribute.Name;

                switch (attributeName)
                {
                    case "name":
                        varName = attribute.Value;
                        break;
                        
                    case "appendTo":
                        asvarName = attribute.Value;
                        break;
                       
                    case "theName":
                        if (!shell.GetValueString(attribute.Value, out theName)) {
                            return shell.Error(node,"theName" + attribute.Name,XError.VAR_NOT_EXISTS);
                        }
                        varValue.Append(" name=\"" + HttpUtility.HtmlEncode(theName) + "\"");
                        break;
                       
                    // "theMethod" emits the HTML method attribute, because "method" itself selects
                    // the engine handler.
                    case "theMethod":
                        // Example: theMethod="post", evaluating to post, gives ` method="post"` on
                        // a form element.
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, "theMethod" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        varValue.Append(" method=\"" + HttpUtility.HtmlEncode(theName) + "\"");
                        break;
                        
                    case "src":
                    // src, href and background are always rendered inline, even when the format
                    // knows them, because they never reach the default branch that checks
                    // textParse.Contains.
                    case "href":
                    case "background":
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }

                        // URL attributes are mapped through GetWebPath, then HTML-encoded like the
                        // others.
                        varValue.Append(" "+attribute.Name+"=\""+HttpUtility.HtmlEncode(shell.GetWebPath(theName))+"\"");

                        break;

                    case "method":
                        break;
                        
                    case "format":
                        break;

                    case "tagName":
                        // "tagName" was already used by ParseXml to choose the element, so it is
                        // dropped here along with "method" and "format".
                        break;

                    default:
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        else
                        {
                            if (textParse != null && textParse.Contains(attribute.Name))
                            {
                                varMap[attribute.Name] = theName;
                            }
                            else
                            {
                                // This branch appends a trailing space after the value, so output
                                // can carry a double space before the next attribute.
                                varValue.Append(" "+attribute.Name + "=\"" + HttpUtility.HtmlEncode(theName) + "\" ");
                            }
                        }
                        break;
                }
            }

            // InnerText covers all descendant text. It is run through the script text parser and
            // inserted as element content; empty text gives a self-closing tag instead.
            theValue = node.InnerText;

            if (theValue!=string.Empty)
            {
                StringBuilder value = new StringBuilder();
                // The static ParseText overload takes the inner text by ref and writes its
                // expansion into value. That expansion is inserted without HtmlEncode, unlike the
                // attribute values.
                XMLSTextParse.ParseText(shell, ref theValue, value);
                // Example: tagType "b", one extra attribute class="x" and inner text evaluating to
                // hi give <b class="x" >hi</b>; the space before > is left by the default branch.
                varValue.AppendFormat(">{0}</{1}>", value, tagType);
            }
            else
            {
                // AppendFormat with no placeholders just appends "/>", so an element with no text
                // comes out as, for example, <br/>.
                varValue.AppendFormat("/>");
            }

            if (textParse != null)
            {
                varMap["HTML"] = varValue.ToString();
            }

            // The store step works as in TagMethodInput. The appendTo target must exist; a
            // StringBuilder target is extended in place; any other target is replaced by a string;
            // without appendTo, the "name" key is overwritten.
            if (asvarName != string.Empty)
            {
                if (shell.GetVar(asvarName, out returnValue))
                {
                    if (returnValue is StringBuilder)
                    {
                        if (textParse!=null)
                        {
                            textParse.ParseText(varMap, (StringBuilder)returnValue);
                        }
                        else
                        {
                            ((StringBuilder)returnValue).Append(varValue.ToString());
                        }
                    }
                    else
                    {
                        if (textParse != null)
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            textParse.ParseText(varMap, newBuilder);
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                        else
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            newBuilder.Append(varValue.ToString());
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                    }
                }
                else
                {
                    return shell.Error(node, "appendTo:" + asvarName, XError.VAR_NOT_EXISTS);
                }
            }
            else
            {
                if (varMap != null)
                {
                    StringBuilder bulider = new StringBuilder();
                    textParse.ParseText(varMap, bulider);
                    shell.VarTable[varName] = bulider.ToString();
                }
                else
                {
                    shell.VarTable[varName] = varValue.ToString();
                }
            }
            // The element is complete and stored at this point; the script continues with the next
            // node.
            return XMLSRun.Continue;
        }
        #endregion

        #region ImageButton按钮
        /// <summary>
        /// Builds &lt;input type="image"&gt;. The name, value and src attributes are always
        /// appended after all other attributes; value is emitted even when empty.
        /// </summary>
        public static XMLSRun TagMethodImageButton(XMLSShell shell, XmlNode node)
        {
            string theValue = string.Empty;
            object returnValue;
            string asvarName = string.Empty;
            // theName stays null unless a "theName" attribute is given, and the null test after
            // the loop uses this to decide whether to write a name at all.
            string theName = null;
            string varName = string.Empty;
            // theUrl defaults to the empty string, which is still passed to GetWebPath when "url"
            // is missing.
            string theUrl = string.Empty;

            string format = ((XmlElement)node).GetAttribute("format");
            XMLSTextParse textParse = null;
            Hashtable varMap = null;

            if (format != string.Empty)
            {
                if (!shell.GetVar(format, out returnValue))
                {
                    return shell.Error(node, format, XError.VAR_NOT_EXISTS);
                }
                if (returnValue is XMLSTextParse)
                {
                    textParse = (XMLSTextParse)returnValue;
                }
                else
                {
                    return shell.Error(node, "format:" + format, XError.VAR_FORMAT);
                }
                varMap = new Hashtable();
            }

            StringBuilder varValue = new StringBuilder();
            // The trailing space separates the type from the first attribute. Each attribute
            // written below ends with its own space instead of starting with one.
            varValue.Append("<input type=\"image\" ");

            XmlAttributeCollection attributes = node.Attributes;
            
            foreach (XmlAttribute attribute in attributes)
            {
                switch (attribute.Name)
                {
                    case "name":
                        varName = attribute.Value;
                        break;
                        
                    case "theName":
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, "theName" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        break;
                        
                    case "appendTo":
                        asvarName = attribute.Value;
                        break;
                        
                    case "url":
                        // "url" is the template's name for src. A plain "src" attribute reaches
                        // the default branch instead and is written as given, without GetWebPath.
                        if (!shell.GetValueString(attribute.Value, out theUrl))
                        {
                            return shell.Error(node, "url" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        break;

                    case "value":
                        // value is evaluated now but written after the other attributes, so a
                        // format can never route it into varMap.
                        if (!shell.GetValueString(attribute.Value, out theValue))
                        {
                            return shell.Error(node, "value" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        break;
                        
                    case "format":
                        break;
                        
                    case "method":
                        break;
                        
                    default:
                        string other;
                        if (!shell.GetValueString(attribute.Value, out other))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }

                        if (textParse != null && textParse.Contains(attribute.Name))
                        {
                            varMap[attribute.Name] = other;
                        }
                        else
                        {
                            varValue.Append(attribute.Name + "=\"" + HttpUtility.HtmlEncode(other) + "\" ");
                        }
                        break;
                }
            }

            if (theName != null)
            {
                // Example: with alt="x" as the only extra attribute and theName evaluating to go,
                // the output reads <input type="image" alt="x" name="go" value="" src="..."/> when
                // no value is given.
                varValue.Append("name=\"" + HttpUtility.HtmlEncode(theName) + "\" ");
            }

            // The "url" attribute becomes src through GetWebPath. If it is absent, the empty
            // string is passed.
            varValue.Append("value=\"" + HttpUtility.HtmlEncode(theValue) + "\" src=\"" + HttpUtility.HtmlEncode(shell.GetWebPath(theUrl)) + "\"/>");

            if (textParse != null)
            {
                varMap["HTML"] = varValue.ToString();
            }
            
            if (asvarName != string.Empty)
            {
                // The appendTo and name handling below matches TagMethodInput, including error 1
                // for a missing target and the conversion of non-builder targets to strings.
                if (shell.GetVar(asvarName, out returnValue))
                {
                    if (returnValue is StringBuilder)
                    {
                        if (textParse != null)
                        {
                            textParse.ParseText(varMap, (StringBuilder)returnValue);
                        }
                        else
                        {
                            ((StringBuilder)returnValue).Append(varValue.ToString());
                        }
                    }
                    else
                    {
                        if (textParse != null)
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            textParse.ParseText(varMap, newBuilder);
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                        else
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            newBuilder.Append(varValue.ToString());
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                    }
                }
                else
                {
                    return shell.Error(node, "appendTo:" + asvarName, XError.VAR_NOT_EXISTS);
                }
            }
            else
            {
                if (varMap != null)
                {
                    StringBuilder bulider = new StringBuilder();
                    textParse.ParseText(varMap, bulider);
                    shell.VarTable[varName] = bulider.ToString();
                }
                else
                {
                    shell.VarTable[varName] = varValue.ToString();
                }
            }
            // The image button is stored at this point, and the script continues.
            return XMLSRun.Continue;
        }
        #endregion

        #region 选择框
        /// <summary>
        /// Builds a radio or check input. It is marked checked when the evaluated "checked"
        /// attribute equals the evaluated "value".
        /// </summary>
        public static XMLSRun TagMethodCheckRadio(XMLSShell shell, XmlNode node, string type)
        {
            string theValue = string.Empty;
            string theChecked = null;
            object returnValue;
            string varName = string.Empty;
            string result;
            string theName = null;
            string asvarName = string.Empty;

            string format = ((XmlElement)node).GetAttribute("format");
            XMLSTextParse textParse = null;
            Hashtable varMap = null;

            if (format != string.Empty)
            {
                if (!shell.GetVar(format, out returnValue))
                {
                    return shell.Error(node, format, XError.VAR_NOT_EXISTS);
                }
                if (returnValue is XMLSTextParse)
                {
                    textParse = (XMLSTextParse)returnValue;
                }
                else
                {
                    return shell.Error(node, "format:" + format, XError.VAR_FORMAT);
                }
                varMap = new Hashtable();
            }

            StringBuilder varValue = new StringBuilder();
            // The type is "radio" or "checkbox" as passed by ParseXml. It is followed by a space
            // so that attributes can be written without a leading one.
            varValue.Append("<input type=\"" + type + "\" ");

            XmlAttributeCollection attributes = node.Attributes;
            
            foreach (XmlAttribute attribute in attributes)
            {
                switch (attribute.Name)
                {
                    case "name":
                        varName = attribute.Value;
                        break;
                        
                    case "appendTo":
                        asvarName = attribute.Value;
                        break;

                    case "theName":
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, "theName" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        break;

                    case "value":
                        // value and checked are both evaluated to strings before comparison, so
                        // the check below compares evaluated results, not the raw template text.
                        if (!shell.GetValueString(attribute.Value, out theValue))
                        {
                            return shell.Error(node, "value" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        break;

                    case "checked":
                        if (!shell.GetValueString(attribute.Value, out theChecked))
                        {
                            return shell.Error(node, "checked" + attribute.Name, XError.VAR_NOT_EXISTS);
                        }
                        break;

                    case "method":
                        break;
                        
                    case "format":
                        break;

                    default:
                        // Any attribute without its own case is evaluated and either routed into
                        // the format map or rendered as name="value" followed by a space.
                        if (!shell.GetValueString(attribute.Value, out result))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }

                        if (textParse != null && textParse.Contains(attribute.Name))
                        {
                            varMap[attribute.Name] = result;
                        }
                        else
                        {
                            varValue.Append(attribute.Name + "=\"" + HttpUtility.HtmlEncode(result) + "\" ");
                        }
                        break;
                }
            }

            if (theName != null)
            {
                // name is written after all other attributes and only when theName was set;
                // without "theName" the input has no name attribute.
                varValue.Append("name=\"" + HttpUtility.HtmlEncode(theName) + "\" ");
            }

            // theChecked starts as null and theValue as empty, so a node without a "checked"
            // attribute is never checked. Example: value="1" checked="1" gives checked="checked";
            // checked="2" does not.
            if (theChecked != theValue)
            {
                // value is always emitted, as value="" when no "value" attribute is given.
                varValue.Append("value=\"" + HttpUtility.HtmlEncode(theValue) + "\"/>");
            }
            else
            {
                // An input with no value attribute whose checked attribute evaluates to the empty
                // string also reaches this branch, because both strings are empty.
                varValue.Append("value=\"" + HttpUtility.HtmlEncode(theValue) + "\" checked=\"checked\"/>");
            }

            if (textParse != null)
            {
                // The finished tag, including any checked marker, is exposed to the format under
                // "HTML".
                varMap["HTML"] = varValue.ToString();
            }

            if (asvarName != string.Empty)
            {
                // The appendTo target must already exist. A StringBuilder target is extended in
                // place, and any other value is turned into a string that replaces it.
                if (shell.GetVar(asvarName, out returnValue))
                {
                    if (returnValue is StringBuilder)
                    {
                        if (textParse != null)
                        {
                            textParse.ParseText(varMap, (StringBuilder)returnValue);
                        }
                        else
                        {
                            ((StringBuilder)returnValue).Append(varValue.ToString());
                        }
                    }
                    else
                    {
                        if (textParse != null)
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            textParse.ParseText(varMap, newBuilder);
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                        else
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            newBuilder.Append(varValue.ToString());
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                    }
                }
                else
                {
                    return shell.Error(node, "appendTo:" + asvarName, XError.VAR_NOT_EXISTS);
                }
            }
            else
            {
                if (varMap != null)
                {
                    StringBuilder bulider = new StringBuilder();
                    textParse.ParseText(varMap, bulider);
                    shell.VarTable[varName] = bulider.ToString();
                }
                else
                {
                    shell.VarTable[varName] = varValue.ToString();
                }
            }
            // The radio or checkbox is stored at this point, and the script continues.
            return XMLSRun.Continue;
        }
        #endregion

        #region 文本框
        /// <summary>
        /// Builds a &lt;textarea&gt;. The "value" attribute is evaluated into theName and becomes
        /// the encoded element content.
        /// </summary>
        public static XMLSRun TagMethodText(XMLSShell shell, XmlNode node)
        {
            string theValue;
            object returnValue;
            string asvarName = string.Empty;
            // result is used only for the "theName" attribute; theName holds the textarea content,
            // despite its name.
            string result;
            string theName = null;
            string varName = string.Empty;

            string format = ((XmlElement)node).GetAttribute("format");
            XMLSTextParse textParse = null;
            Hashtable varMap = null;

            if (format != string.Empty)
            {
                if (!shell.GetVar(format, out returnValue))
                {
                    return shell.Error(node, format, XError.VAR_NOT_EXISTS);
                }
                if (returnValue is XMLSTextParse)
                {
                    textParse = (XMLSTextParse)returnValue;
                }
                else
                {
                    return shell.Error(node, "format:" + format, XError.VAR_FORMAT);
                }
                varMap = new Hashtable();
            }

            StringBuilder varValue = new StringBuilder();
            // The trailing space lets the attributes below be written without a leading space,
            // each ending with its own.
            varValue.Append("<textarea ");

            XmlAttributeCollection attributes = node.Attributes;
            foreach (XmlAttribute attribute in attributes)
            {
                switch (attribute.Name)
                {
                    case "name":
                        varName = attribute.Value;
                        break;
                        
                    case "appendTo":
                        asvarName = attribute.Value;
                        break;
                        
                    case "theName":
                        if (!shell.GetValueString(attribute.Value, out result))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }

                        // Unlike the input and radio builders, the name is written as soon as
                        // "theName" is met, so its position among the attributes follows template
                        // order.
                        varValue.Append("name=\"" + HttpUtility.HtmlEncode(result) + "\" ");
                        break;
                    case "value":
                        // The evaluated value is kept in theName and written only after the loop,
                        // as element content, so a format can never route it into varMap.
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        break;
                    case "method":
                        break;
                    case "format":
                        break;
                    default:
                        if (!shell.GetValueString(attribute.Value, out theValue))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        if (textParse != null && textParse.Contains(attribute.Name))
                        {
                            varMap[attribute.Name] = theValue;
                        }
                        else
                        {
                            // Example: rows="5" evaluating to 5 adds rows="5" with a trailing
                            // space, which is why the tag can end as <textarea rows="5" > before
                            // the content.
                            varValue.Append(attribute.Name + "=\"" + HttpUtility.HtmlEncode(theValue) + "\" ");
                        }
                        break;
                }
            }
            // If there is no "value" attribute, theName stays null; HtmlEncode(null) yields null,
            // so the textarea is empty.
            varValue.Append(">"+HttpUtility.HtmlEncode(theName)+"</textarea>");

            if (textParse != null)
            {
                // The finished textarea, content included, is exposed to the format under "HTML".
                varMap["HTML"] = varValue.ToString();
            }

            // The appendTo and name handling matches TagMethodInput: a missing target is error 1,
            // a builder target is extended in place, and other targets are replaced by a string.
            if (asvarName != string.Empty)
            {
                if (shell.GetVar(asvarName, out returnValue))
                {
                    if (returnValue is StringBuilder)
                    {
                        if (textParse != null)
                        {
                            textParse.ParseText(varMap, (StringBuilder)returnValue);
                        }
                        else
                        {
                            ((StringBuilder)returnValue).Append(varValue.ToString());
                        }
                    }
                    else
                    {
                        if (textParse != null)
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            textParse.ParseText(varMap, newBuilder);
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                        else
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            newBuilder.Append(varValue.ToString());
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                    }
                }
                else
                {
                    return shell.Error(node, "appendTo:" + asvarName, XError.VAR_NOT_EXISTS);
                }
            }
            else
            {
                if (varMap != null)
                {
                    StringBuilder bulider = new StringBuilder();
                    textParse.ParseText(varMap, bulider);
                    shell.VarTable[varName] = bulider.ToString();
                }
                else
                {
                    shell.VarTable[varName] = varValue.ToString();
                }
            }
            // The textarea is stored at this point, and the script continues.
            return XMLSRun.Continue;
        }
        #endregion

        #region select 列表框
        /// <summary>
        /// Builds a &lt;select&gt;. Options come from the child nodes in order, and an option is
        /// selected when its value string equals the evaluated "value" attribute exactly.
        /// </summary>
        public static XMLSRun TagMethodSelect(XMLSShell shell, XmlNode node)
        {
            string theValue;
            string result;
            string varName = string.Empty;
            object returnValue;
            string asvarName = string.Empty;
            string theName = null;
            // result and theValue start empty. With no "value" attribute, theValue stays empty,
            // and every option whose value string is empty is marked selected.
            result="";
            theValue = string.Empty;
            
            string format = ((XmlElement)node).GetAttribute("format");
            XMLSTextParse textParse = null;
            Hashtable varMap = null;

            if (format != string.Empty)
            {
                if (!shell.GetVar(format, out returnValue))
                {
                    return shell.Error(node, format, XError.VAR_NOT_EXISTS);
                }
                if (returnValue is XMLSTextParse)
                {
                    textParse = (XMLSTextParse)returnValue;
                }
                else
                {
                    return shell.Error(node, "format:" + format, XError.VAR_FORMAT);
                }
                varMap = new Hashtable();
            }

            StringBuilder varValue = new StringBuilder();
            varValue.Append("<select ");

            XmlAttributeCollection attributes = node.Attributes;

            foreach (XmlAttribute attribute in attributes)
            {
                switch (attribute.Name)
                {
                    case "name":
                        varName = attribute.Value;
                        break;

                    case "appendTo":
                        asvarName = attribute.Value;
                        break;
                    
                    case "theName":
                        if (!shell.GetValueString(attribute.Value, out theName))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        // The name is written immediately, so its position among the select's
                        // attributes follows template order.
                        varValue.Append("name=\"" + HttpUtility.HtmlEncode(theName) + "\" ");
                        break;

                    case "value":
                        // The evaluated value chooses the selected option or options; it is never
                        // rendered as an attribute of the select itself.
                        if (!shell.GetValueString(attribute.Value, out theValue))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }
                        break;

                    case "method":
                        break;
                    
                    case "format":
                        break;
                    
                    default:
                        if (!shell.GetValueString(attribute.Value, out result))
                        {
                            return shell.Error(node, attribute.Name + ":" + attribute.Value, XError.VAR_NOT_EXISTS);
                        }

                        if (textParse != null && textParse.Contains(attribute.Name))
                        {
                            varMap[attribute.Name] = result;
                        }
                        else
                        {
                            // Attributes the format does not know are rendered inline with a
                            // trailing space before the > written after the loop.
                            varValue.Append(attribute.Name + "=\"" + HttpUtility.HtmlEncode(result) + "\" ");
                        }
                        break;
                }
            }

            // The opening tag is closed before the options, so every option produced below lands
            // inside the select.
            varValue.Append(">");

            // Only element children are options; text and comments inside the select are skipped.
            foreach (XmlNode childNode in node.SelectNodes("*"))
            {
                // SelectNodes("*") returns only element children, so this cast holds. A child
                // without a known method falls to the default branch and adds nothing.
                switch (((XmlElement)childNode).GetAttribute("method"))
                {
                    // Static option: value and text are read literally from the attributes and are
                    // not evaluated as script values.
                    case "option":

                        // The option value is compared with theValue by ordinal string equality,
                        // so value="A" does not select an option whose value is "a".
                        result = ((XmlElement)childNode).GetAttribute("value");
                        if (theValue == result)
                        {
                            // Both the value and the label are HTML-encoded; a missing "text"
                            // attribute gives an option with an empty label.
                            varValue.AppendFormat("<option value=\"{0}\" selected=\"selected\">{1}</option>", HttpUtility.HtmlEncode(result), HttpUtility.HtmlEncode(((XmlElement)childNode).GetAttribute("text")));
                        }
                        else
                        {
                            varValue.AppendFormat("<option value=\"{0}\">{1}</option>", HttpUtility.HtmlEncode(result), HttpUtility.HtmlEncode(((XmlElement)childNode).GetAttribute("text")));
                        }
                        break;

                    // Data-bound options: one option per row of the DataTable, taking valueField
                    // for the value and textField for the label.
                    case "optionTable":
                        string valueField;
                        string textField;
                        // valueField and textField are column names. Missing attributes give empty
                        // names, which the Columns.Contains test below then checks.
                        valueField = ((XmlElement)childNode).GetAttribute("valueField");
                        textField = ((XmlElement)childNode).GetAttribute("textField");
                        // The "data" attribute names a script variable. Its errors are reported
                        // against the select node, with the variable name as the message.
                        if (!shell.GetVar(((XmlElement)childNode).GetAttribute("data"), out returnValue))
                        {
                            return shell.Error(node, ((XmlElement)childNode).GetAttribute("data"), XError.VAR_NOT_EXISTS);
                        }
                        if (!(returnValue is DataTable))
                        {
                            return shell.Error(node, ((XmlElement)childNode).GetAttribute("data"), XError.VAR_FORMAT);
                        }
                        else
                        {
                            DataTable theDataTable = returnValue as DataTable;
                            // Both columns must exist; otherwise the textField problem is thrown
                            // and the valueField error is returned, both with code 2.
                            if (theDataTable.Columns.Contains(valueField) && theDataTable.Columns.Contains(textField))
                            {
                                // Rows are emitted in table order. If several rows share the
                                // selected value, each of them is marked selected.
                                for (int i = 0; i < theDataTable.Rows.Count; i++)
                                {
                                    // DBNull.ToString returns an empty string, so a null value
                                    // cell is compared and rendered as empty.
                                    result = theDataTable.Rows[i][valueField].ToString();
                                    if (theValue == result)
                                    {
                                        varValue.AppendFormat("<option value=\"{0}\" selected=\"selected\">{1}</option>", HttpUtility.HtmlEncode(result), HttpUtility.HtmlEncode(theDataTable.Rows[i][textField].ToString()));
                                    }
                                    else
                                    {
                                        varValue.AppendFormat("<option value=\"{0}\">{1}</option>", HttpUtility.HtmlEncode(result), HttpUtility.HtmlEncode(theDataTable.Rows[i][textField].ToString()));
                                    }
                                }
                            }
                            else
                            {
                                shell.ThrowError(node, "textField:" + textField, 2);
                                return shell.Error(node, "valueField:" + valueField, 2);
                            }
                        }
                        break;

                    // A map always uses its key as the label and its value as the option value.
                    case "optionMap":
                        // As for tables, a missing data variable is error 1 and a value of another
                        // type is error 3; only a Hashtable is accepted here.
                        if (!shell.GetVar(((XmlElement)childNode).GetAttribute("data"), out returnValue))
                        {
                            return shell.Error(node, ((XmlElement)childNode).GetAttribute("data"), XError.VAR_NOT_EXISTS);
                        }
                        if (!(returnValue is Hashtable))
                        {
                            return shell.Error(node, ((XmlElement)childNode).GetAttribute("data"), XError.VAR_FORMAT);
                        }
                        else
                        {
                            Hashtable ht = returnValue as Hashtable;
                            // Hashtable enumeration order is unspecified, so the option order for
                            // a map is not stable.
                            foreach (DictionaryEntry dictEntry in ht)
                            {
                                // Example: an entry with key "Red" and value "1" produces <option
                                // value="1">Red</option>, which is marked selected when theValue
                                // is "1".
                                result = dictEntry.Value.ToString();
                                if (theValue == result)
                                {
                                    varValue.AppendFormat("<option value=\"{0}\" selected=\"selected\">{1}</option>", HttpUtility.HtmlEncode(result), HttpUtility.HtmlEncode(dictEntry.Key.ToString()));
                                }
                                else
                                {
                                    varValue.AppendFormat("<option value=\"{0}\">{1}</option>", HttpUtility.HtmlEncode(result), HttpUtility.HtmlEncode(dictEntry.Key.ToString()));
                                }
                            }
                        }
                        break;

                    // Array items serve as both value and label, hence the single {0} placeholder
                    // used twice.
                    case "optionArray":
                        
                        if (!shell.GetVar(((XmlElement)childNode).GetAttribute("data"), out returnValue))
                        {
                            return shell.Error(node, ((XmlElement)childNode).GetAttribute("data"), XError.VAR_NOT_EXISTS);
                        }
                        // Only an ArrayList is accepted; any other list or array type gives error
                        // 3.
                        if (!(returnValue is ArrayList))
                        {
                            return shell.Error(node, ((XmlElement)childNode).GetAttribute("data"), XError.VAR_FORMAT);
                        }
                        else
                        {
                            ArrayList theArray = returnValue as ArrayList;
                            for (int i = 0; i < theArray.Count; i++)
                            {
                                // Each item is converted with ToString, and that one string serves
                                // as both the compared value and the label.
                                result = theArray[i].ToString();
                                if (theValue == result)
                                {
                                    varValue.AppendFormat("<option value=\"{0}\" selected=\"selected\">{0}</option>", HttpUtility.HtmlEncode(result));
                                }
                                else
                                {
                                    varValue.AppendFormat("<option value=\"{0}\">{0}</option>", HttpUtility.HtmlEncode(result));
                                }
                            }
                        }
                        break;
                    // A child method other than the four above is ignored without raising an
                    // error.
                    default:
                        break;
                }
            }
            
            // The select is closed only after all child nodes are processed, so options from
            // several sources appear in child order.
            varValue.Append("</select>");

            if (textParse != null)
            {
                // The complete select, options included, is exposed to the format under "HTML".
                varMap["HTML"] = varValue.ToString();
            }

            if (asvarName != string.Empty)
            {
                // The appendTo target must already exist. A StringBuilder target is extended in
                // place, and other values are turned into a string that replaces them.
                if (shell.GetVar(asvarName, out returnValue))
                {
                    if (returnValue is StringBuilder)
                    {
                        if (textParse != null)
                        {
                            textParse.ParseText(varMap, (StringBuilder)returnValue);
                        }
                        else
                        {
                            ((StringBuilder)returnValue).Append(varValue.ToString());
                        }
                    }
                    else
                    {
                        if (textParse != null)
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            textParse.ParseText(varMap, newBuilder);
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                        else
                        {
                            StringBuilder newBuilder = new StringBuilder();
                            newBuilder.Append(returnValue);
                            newBuilder.Append(varValue.ToString());
                            shell.VarTable[asvarName] = newBuilder.ToString();
                        }
                    }
                }
                else
                {
                    return shell.Error(node, "appendTo:" + asvarName, XError.VAR_NOT_EXISTS);
                }
            }
            else
            {
                if (varMap != null)
                {
                    StringBuilder bulider = new StringBuilder();
                    textParse.ParseText(varMap, bulider);
                    shell.VarTable[varName] = bulider.ToString();
                }
                else
                {
                    shell.VarTable[varName] = varValue.ToString();
                }
            }
            // The select is stored at this point, and the script continues with the next node.
            return XMLSRun.Continue;

        }
        #endregion
        #endregion
    }
}
