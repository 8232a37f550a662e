/*
 * Copies a pay element's value attribute into the shell's variable table under its name attribute,
 * then returns Continue.
 */
using System.Xml;

namespace XMLS {
    public class xmls_pay {
        public static XMLSRun ParseXml(XMLSShell shell, XmlNode node) {
            string payVar   = ((XmlElement)node).GetAttribute("name");
            string payValue = ((XmlElement)node).GetAttribute("value");
            shell.VarTable[payVar] = payValue;
            return XMLSRun.Continue;
        }
    }
}
