namespace XMLS
{
    /// <summary>
    /// XMLS脚本运行返回状态
    /// </summary>
    public enum XMLSRun
    {
        /// <summary>
        /// Status returned by every handler; the tag builders return Continue on success and the
        /// shell's error result otherwise.
        /// </summary>
        Continue,
        Break,
        Return,
        End,
        Error
    }

    /// <summary>
    /// 变量类型枚举
    /// </summary>
    public enum VarType
    {
        Integer,
        Void,
        String,
        Object,
        Double,
        Datetime
    }

    /// <summary>
    /// Function
    /// </summary>
    public enum XMLSFuncType
    {
        Function,
        Sub
    }

    /// <summary>
    /// 验证类型
    /// </summary>
    public enum VerifyType
    {
        Text,
        Num,
        Date,
        Var
    }

    public enum XMLSDbType
    {
        /// <summary>
        /// Selects the SQL Server or OLE DB provider for an XMLSIDb implementation, as reported by
        /// GetDbType.
        /// </summary>
        MSSql,
        OleDb
    }

    /// <summary>
    /// Names for the error codes 1, 3 and 4 of ThrowError and Error; the other codes are written as
    /// numbers.
    /// </summary>
    public class XError
    {
        public const int VAR_NOT_EXISTS = 1;
        public const int VAR_FORMAT = 3;
        public const int VAR_BAD = 4;
    }

    public enum SqlDataType { Text, VarChar, Int, DateTime, Smallint, Tinyint, Bit, Char, Float, Binary, Image, NVarChar }
    public enum SqlDataDirection { In, Out, Return }
}
