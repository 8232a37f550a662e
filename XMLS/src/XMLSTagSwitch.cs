using System.Xml;

namespace XMLS
{
	/// <summary>
	/// Handles the switch tag: runs the first case whose value equals the resolved value, otherwise
	/// the default child.
	/// </summary>
	public class XMLSTagSwitch
	{
		/// <summary>
		/// Parse Xml Node
		/// </summary>
        public static XMLSRun ParseXml( XMLSShell shell, XmlNode node )
        {
            string value = ( (XmlElement)node ).GetAttribute( "value" );
            string value2;
            if ( !shell.GetValueString( value, out value2 ) )
            {
                shell.ThrowError( node, value, XError.VAR_NOT_EXISTS );
                return XMLSRun.Error;
            }
            // Only direct case children count, so cases of a nested switch are not matched; the
            // value is quoted so quotes in it cannot break the XPath.
            XmlNode target = node.SelectSingleNode( string.Format( "case[@value={0}]", ToXPathLiteral( value2 ) ) );
            if ( target == null )
            {
                target = node.SelectSingleNode( "default" );
            }
            if ( target != null )
            {
                return shell.ParseXml( target );
            }
            return XMLSRun.Continue;
        }

        /// <summary>
        /// 將字串轉為 XPath 字串常值
        /// </summary>
        private static string ToXPathLiteral( string text )
        {
            if ( text == null )
            {
                text = string.Empty;
            }
            if ( text.IndexOf( '\'' ) < 0 )
            {
                return "'" + text + "'";
            }
            if ( text.IndexOf( '"' ) < 0 )
            {
                return "\"" + text + "\"";
            }
            // A value with both quote kinds is split around each apostrophe, so a'b"c becomes
            // concat('a', "'", 'b"c').
            return "concat('" + text.Replace( "'", "', \"'\", '" ) + "')";
        }
	}
}
