/*
 * Declares one contract for running SQL text against a database and getting back data sets, rows,
 * maps, scalars or affected counts, plus stored procedures.
 */
namespace XMLS
{
    using System.Collections;
    using System.Data;

    public interface XMLSIDb
    {
        DataSet DataSet(string strSql);
        int ExecuteNonQuery(string strSql);
        bool ExecuteTransaction(string strSql);
        Hashtable DataMap(string strSql);
        object ExecuteScalar(string strSql);
        DataRow DataRow(string strSql);
        int ExecuteProcedure(string procdureName, SqlParams sqlPrams);
        
        /// <summary>
        /// Reports which XMLSDbType backend, MSSql or OleDb, the implementation talks to.
        /// </summary>
        XMLSDbType GetDbType();
    }
}
