/*
 * Reads and writes a simple XML table format. A columns element lists column names as the names of
 * its child elements, and a rows element holds one child per row, whose children are named after
 * columns. LoadXmlTable builds a string-typed DataTable from such a file. UpdateXmlTable rewrites
 * only the rows section of an existing file from a DataTable and leaves columns unchanged.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;

namespace XMLS
{
    /// <summary>
    /// XML数据表
    /// </summary>
    public class XMLSXmlTable
    {
        /// <summary>
        /// 加载XML 数据表
        /// </summary>
        /// <param name="fileName">数据文件</param>
        /// <returns>DataTable 数据表</returns>
        public static DataTable LoadXmlTable(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops the loader from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(fileName);
            DataTable tb = new DataTable("table");
            XmlNode node = doc.DocumentElement.SelectSingleNode("columns");
            if (node != null)
            {
                DataColumn col;
                foreach (XmlNode subNode in node)
                {
                    // Every column is typed as string, whatever its data looks like.
                    col = new DataColumn(subNode.Name, typeof(System.String));
                    tb.Columns.Add(col);
                }
            }
            node = doc.DocumentElement.SelectSingleNode("rows");
            if (node != null)
            {
                DataRow dr;
                foreach (XmlNode rowNode in node.ChildNodes)
                {
                    dr = tb.NewRow();
                    foreach (XmlNode subNode in rowNode.ChildNodes)
                    {
                        // A row child whose name is not a declared column makes the DataRow
                        // indexer throw. Columns that a row omits stay DBNull.
                        dr[subNode.Name] = subNode.InnerText;
                    }
                    tb.Rows.Add(dr);
                }
            }
            return tb;
        }

        /// <summary>
        /// 保存数据到XML数据表
        /// </summary>
        /// <param name="fileName">数据文件</param>
        /// <param name="dataTable">表数据</param>
        /// <returns>布尔值</returns>
        public static bool UpdateXmlTable(string fileName, DataTable dataTable)
        {
            // Returns false without writing when the file is missing or has no rows element, so no
            // file is ever created here.
            if (!File.Exists(fileName))
            {
                return false;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);
            XmlNode node = doc.DocumentElement.SelectSingleNode("rows");
            if (node != null)
            {
                XmlElement rowElement;
                XmlElement subElement;
                // RemoveAll also clears the attributes of the rows element, not only its children.
                node.RemoveAll();
                int colCount = dataTable.Columns.Count;
                DataColumnCollection cols = dataTable.Columns;
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    rowElement = doc.CreateElement("row");
                    for (int j = 0; j < colCount; j++)
                    {
                        subElement = doc.CreateElement(cols[j].ColumnName);
                        // Convert.ToString turns DBNull into an empty string, so null cells become
                        // empty elements. Column names must be valid XML names, or CreateElement
                        // throws.
                        subElement.InnerText = Convert.ToString(dataTable.Rows[i][cols[j].ColumnName]);
                        rowElement.AppendChild(subElement);
                    }
                    node.AppendChild(rowElement);
                }
                doc.Save(fileName);
                return true;
            }
            return false;
        }
    }
}
