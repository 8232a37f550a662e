namespace XMLS
{
    using System;
    using System.Data;
    using System.Xml;

    /// <summary>
    /// A script function or sub definition: its name, the XML node holding its body, and the file
    /// it came from.
    /// </summary>
    public struct XMLSFunc
    {
        public string Name;
        public XmlNode Node;
        public XMLSFuncType Type;
        public string FilePath;
    }

    /// <summary>
    /// One piece of a parsed template: Type -1 plain text, 0 {#name#}, 1 {##name#}, 2 {#!name#}.
    /// </summary>
    public struct ParseValue
    {
        public string Value;
        public int Type;
    }

    /// <summary>
    /// Describes one stored procedure parameter; Direction uses ADO.NET ParameterDirection rather
    /// than SqlDataDirection.
    /// </summary>
    public struct SqlDataValue
    {
        public SqlDataType   Type;         // 参数类型
        public ParameterDirection Direction;    // 参数方向
        public int Size;         // 参数大小，目前发现倒是binary类型需要这个
        public object Value;        // 参数值
        public string Name;         // 参数名
    }
}
