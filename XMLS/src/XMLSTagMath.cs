/*
 * Handles math tags: the method attribute picks eval, rand or round, and each reads its operands
 * through the shell and stores the result in shell.VarTable under the tag's name attribute. A
 * value that cannot be resolved is reported through the shell and ends with XMLSRun.Error; success
 * returns XMLSRun.Continue.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;

namespace XMLS
{
	public class XMLSTagMath
	{
		/// <summary>
		/// 數學計算
		/// </summary>
        public static XMLSRun ParseXml(XMLSShell shell , XmlNode node )
        {
            // A method other than these three, or none at all, does nothing and continues.
            switch ( ( (XmlElement)node ).GetAttribute( "method" ) )
            {
                case "eval" :
                    return TagMethodEval( shell, node );

                case "rand" :
                    return TagMethodRand( shell, node );

                case "round":
                    return TagMethodRound(shell, node);
            }
            return XMLSRun.Continue;
        }

        /// <summary>
        /// 運算
        /// </summary>
        public static XMLSRun TagMethodEval( XMLSShell shell, XmlNode node )
        {
            string value = ( (XmlElement)node ).GetAttribute( "value" );
            // ParseEval rewrites value in place, using spaces, arithmetic operators and
            // parentheses as separators; a non-zero result is reported as a missing variable.
            if ( XMLSTextParse.ParseEval( shell, node, ref value, new char[] { ' ', '+', '-', '*', '/', '%', '(', ')' } ) != 0 )
            {
				shell.ThrowError( node, "value:" + value, XError.VAR_NOT_EXISTS );
				return XMLSRun.Error;
			}

			System.Data.DataTable dt = new System.Data.DataTable("CalcTable");
			// DataTable.Compute evaluates the expression text, so the value "(2+3)*4" stores 20; a
			// malformed expression throws, and nothing here catches it.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = dt.Compute(value,"");

            return XMLSRun.Continue;
        }

        /// <summary>
        /// 四捨五入
        /// </summary>
        public static XMLSRun TagMethodRound(XMLSShell shell, XmlNode node)
        {
            string value = ((XmlElement)node).GetAttribute("value");
            string digits = ((XmlElement)node).GetAttribute("digits");
            Object o;
            if (!shell.GetValue(value, out o)) 
            {
                shell.ThrowError(node, value, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            int iDigits;
            if (!shell.GetValueInteger(digits, out iDigits))
            {
                shell.ThrowError(node, digits, XError.VAR_NOT_EXISTS);
                return XMLSRun.Error;
            }
            // Only a boxed double is accepted; an int or decimal variable fails with VAR_FORMAT.
            if (!(o is double))
            {
                return shell.Error(node, value, XError.VAR_FORMAT);
            }
            double d = (double)o;
            // Math.Round rounds midpoints to even, so 2.5 with digits 0 gives 2 and 3.5 gives 4;
            // digits outside 0 to 15 throw ArgumentOutOfRangeException.
            shell.VarTable[((XmlElement)node).GetAttribute("name")] = Math.Round(d, iDigits);

            return XMLSRun.Continue;
        }


        /// <summary>
        /// 取得亂數
        /// 未指定 max      時會生成一個 0-1 之間的亂數
        /// max:100         時會生成一個 0~99 之間的亂數，不包含 100
        /// min:10 max:100  時會生成一個 10~99 之間的亂數，不包含 100
        /// </summary>
        public static XMLSRun TagMethodRand( XMLSShell shell, XmlNode node )
        {
            string max = ( (XmlElement)node ).GetAttribute( "max" );

            // Seeded from a new Guid, not the clock, so tags run within the same tick still differ.
            Random gen = new Random( Guid.NewGuid().GetHashCode() );

            if ( max != string.Empty )
            {
                int iMax, iMin;
                if ( !shell.GetValueInteger( max, out iMax ) )
                {
                    shell.ThrowError( node, max, XError.VAR_NOT_EXISTS );
                    return XMLSRun.Error;
                }
                string min = ( (XmlElement)node ).GetAttribute( "min" );
                if ( min != string.Empty )
                {
                    if ( !shell.GetValueInteger( min, out iMin ) )
                    {
                        shell.ThrowError( node, min, XError.VAR_NOT_EXISTS );
                        return XMLSRun.Error;
                    }

                    // Next includes iMin and excludes iMax, so min 10 and max 100 give 10 to 99;
                    // iMin equal to iMax returns iMin, and iMin above iMax throws.
                    shell.VarTable[ ( (XmlElement)node ).GetAttribute( "name" ) ] = gen.Next( iMin, iMax );
                }
                else
                {
                    // A negative max throws ArgumentOutOfRangeException, and max 0 gives 0.
                    shell.VarTable[ ( (XmlElement)node ).GetAttribute( "name" ) ] = gen.Next( iMax );
                }
            }
            else
            {
                // With no max, min is ignored and the result is a double from 0 up to, but not
                // including, 1.
                shell.VarTable[ ( (XmlElement)node ).GetAttribute( "name" ) ] = gen.NextDouble();
            }
            return XMLSRun.Continue;
        }

	}
}
