/*
 * Loads named database connections from a directory's data\connection.table.config XML, keeps them
 * in the ASP.NET cache, and turns one into a database object ready for use. XMLSDbProvider carries
 * a name, a connection string and a provider name, and derives its DbType from that provider name.
 * GetAt, SetAt, Add and Remove share one dictionary per directory, stored under the cache key
 * XMLSGlobal.Directory + directoryName. On a cache miss, each of them loads that dictionary from
 * the file before reading or changing it. GetDb resolves a provider through GetAt and builds an
 * XMLSMSSql or XMLSOleDb from its connection string. Every cache access goes through
 * HttpContext.Current, so these calls need a live web request.
 */
using System;
using System.Xml;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Web;
using System.Collections.Generic;

namespace XMLS
{
    /// <summary>
    /// XMLS資料庫連線的屬性
    /// </summary>
    public class XMLSDbProvider
    {
        //連線名稱
        private string _ConnectionName;

        //連線字串
        private string _ConnectionStrings;

        //驅動程式名稱
        private string _ProviderName;

        //連線類型
        private XMLSDbType _connectionType;

        /// <summary>
        /// 初始化
        /// </summary>
        public XMLSDbProvider() { }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="connectionName">名稱</param>
        /// <param name="connectionStrings">連線字串</param>
        /// <param name="providerName">驅動程式名稱</param>
        public XMLSDbProvider( string connectionName, string connectionStrings, string providerName )
        {
            _ConnectionName = connectionName;
            _ConnectionStrings = connectionStrings;
            _ProviderName = providerName;
            // DbType is derived here, so a provider name other than the two recognised ones leaves
            // DbType at the enum's default value.
            SetConnectionType( providerName );
        }

        /// <summary>
        /// 依驅動程式名稱設定連線類型
        /// </summary>
        private void SetConnectionType( string providerName )
        {
            // Matching is exact and case-sensitive; any other name, null included, leaves
            // _connectionType as it was, so a type set earlier survives.
            switch ( providerName )
            {
                case "System.Data.SqlClient":
                    _connectionType = XMLSDbType.MSSql;
                    break;

                case "System.Data.OleDb":
                    _connectionType = XMLSDbType.OleDb;
                    break;
                    
            }
        }

        /// <summary>
        /// 連線名稱
        /// </summary>
        public string ConnectionName
        {
            get { return _ConnectionName; }
            set { _ConnectionName = value; }
        }

        /// <summary>
        /// 連線字串
        /// </summary>
        public string ConnectionStrings
        {
            get { return _ConnectionStrings;  }
            set { _ConnectionStrings = value; }
        }

        /// <summary>
        /// 驅動程式名稱
        /// </summary>
        public string ProviderName
        {
            get { return _ProviderName; }
            set {
                // Reassigning the provider name re-derives DbType; assign DbType after this if an
                // explicit type must win.
                _ProviderName = value;
                SetConnectionType( value );
            }
        }

        /// <summary>
        /// 連線類型
        /// </summary>
        public XMLSDbType DbType
        {
            get { return _connectionType; }
            // Writing DbType does not touch ProviderName, so the two can disagree; GetDb goes by
            // DbType alone.
            set { _connectionType = value; }
        }
    }


    /// <summary>
    /// 建立連線物件
    /// </summary>
    public class XMLSDbFactory
    {
        /// <summary>
        /// 讀取data/connection.table.config取得此檔案內所有連線
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, XMLSDbProvider> GetConnectionFromFile(string directoryName)
        {
            // Stays empty when the config file is missing, so a later GetAt lookup throws
            // KeyNotFoundException rather than reporting a file error.
            Dictionary<string, XMLSDbProvider> connectionList = new Dictionary<string, XMLSDbProvider>();
            string configPath = XMLSFile.GetShellFilePath(directoryName, "data\\connection.table.config");
            if (System.IO.File.Exists(configPath))
            {
                using (XmlReader reader = XmlReader.Create(configPath))
                {
                    // These hold the latest value seen for each field and are not reset after a
                    // row, so a row lacking an element reuses the previous row's value.
                    string connectionName = "";
                    string connectionStrings = "";
                    string providerName = "";
                    reader.MoveToContent();
                    // Skips to the first rows element; the loop then walks every later node in
                    // document order and collects fields until each closing row tag.
                    reader.ReadToDescendant("rows");
                    while (reader.Read())
                    {

                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "connectionName")
                            {
                                connectionName = reader.ReadString();
                            }
                            else if (reader.Name == "connectionStrings")
                            {
                                connectionStrings = reader.ReadString();
                            }
                            if (reader.Name == "providerName")
                            {
                                providerName = reader.ReadString();
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "row")
                        {
                            //ACCESS路徑
                            if (directoryName != null && connectionStrings.IndexOf("Microsoft.Jet.OLEDB") > 0)
                            {
                                // "Data Source" is 11 characters long, so start lands just past it
                                // and then just past the following '='. For
                                // "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=shop.mdb" the path
                                // becomes "shop.mdb".
                                int start = connectionStrings.IndexOf("Data Source") + 11;
                                start = connectionStrings.IndexOf("=", start) + 1;
                                int end = connectionStrings.IndexOf(";", start);
                                // With no ';' after the value, the path runs to the end of the
                                // string.
                                if (end < 0)
                                {
                                    end = connectionStrings.Length;
                                }
                                string path = connectionStrings.Substring(start, end - start);
                                // A relative path is placed under this directory's data folder
                                // below the application base; a path starting with '/' is appended
                                // to the application base directory as it is, slash included.
                                if (!path.StartsWith("/"))
                                {
                                    // Replace swaps every occurrence of the path text anywhere in
                                    // the connection string, not only the Data Source value.
                                    connectionStrings = connectionStrings.Replace(path, AppDomain.CurrentDomain.BaseDirectory + XMLSGlobal.Directory + "\\" + directoryName + "\\data\\" + path);
                                }
                                else
                                {
                                    //絕對路徑
                                    connectionStrings = connectionStrings.Replace(path, AppDomain.CurrentDomain.BaseDirectory + path);
                                }
                            }
                            // One provider is built per closing row tag; Add throws
                            // ArgumentException if two rows share a connectionName, which aborts
                            // the whole load.
                            XMLSDbProvider cs = new XMLSDbProvider(connectionName, connectionStrings, providerName);
                            connectionList.Add(connectionName, cs);
                        }
                    }
                }
            }
            return connectionList;
        }


        /// <summary>
        /// 依connectionName取XMLSConnectionString
        /// </summary>
        public static XMLSDbProvider GetAt( string directoryName, string connectionName )
        {
            // Directory and name are joined without a separator, and SetAt, Add and Remove build
            // the same key, so all four work on one cached dictionary.
            string key = XMLSGlobal.Directory + directoryName;

            Dictionary<string, XMLSDbProvider> connectionList = (Dictionary<string, XMLSDbProvider>)HttpContext.Current.Cache[key];
            if (connectionList == null)
            {
                // On a miss the file is read again; with a negative CacheTime this happens on
                // every call, and changes made by SetAt, Add or Remove are not kept.
                connectionList = GetConnectionFromFile(directoryName);
                // A negative CacheTime caches nothing.
                if (XMLSGlobal.CacheTime >= 0)
                {
                    // Sliding expiration keeps the entry for CacheTime seconds after its last
                    // access; a CacheTime of 0 equals Cache.NoSlidingExpiration, so the entry then
                    // has no expiry at all.
                    HttpContext.Current.Cache.Insert(key, connectionList, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(XMLSGlobal.CacheTime));
                }
            }
            lock (connectionList)
            {
                // Throws KeyNotFoundException for an unknown name; the lock keeps this read from
                // overlapping an in-place change by SetAt, Add or Remove.
                return connectionList[connectionName];
            }
        }

        /// <summary>
        /// 依connectionName設定XMLSConnectionString
        /// </summary>
        public static void SetAt( string directoryName, XMLSDbProvider cs )
        {
            string key = XMLSGlobal.Directory + directoryName;
            Dictionary<string, XMLSDbProvider> connectionList = (Dictionary<string, XMLSDbProvider>)HttpContext.Current.Cache[key];
            if (connectionList != null)
            {
                // The cached dictionary is changed in place and shared by all requests, so every
                // use of it locks it.
                lock (connectionList)
                {
                    // Indexer assignment adds a new name or replaces an existing one.
                    connectionList[cs.ConnectionName] = cs;
                }
            }
            else
            {
                connectionList = GetConnectionFromFile(directoryName);
                // Unlike the cached branch, Add throws ArgumentException here when the file
                // already defines this name.
                connectionList.Add(cs.ConnectionName, cs);
                if (XMLSGlobal.CacheTime >= 0)
                {
                    HttpContext.Current.Cache.Insert(key, connectionList, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(XMLSGlobal.CacheTime));
                }
            }
        }

        /// <summary>
        /// 依connectionName新增XMLSConnectionString
        /// </summary>
        public static void Add( string directoryName, XMLSDbProvider cs )
        {
            string key = XMLSGlobal.Directory + directoryName;
            Dictionary<string, XMLSDbProvider> connectionList = (Dictionary<string, XMLSDbProvider>)HttpContext.Current.Cache[key];
            if ( connectionList != null )
            {
                lock ( connectionList )
                {
                    // Throws ArgumentException if the name is already present; SetAt is the call
                    // that replaces an existing entry.
                    connectionList.Add( cs.ConnectionName, cs );
                }
            }
            else
            {
                connectionList = GetConnectionFromFile(directoryName);
                connectionList.Add(cs.ConnectionName, cs);
                if (XMLSGlobal.CacheTime >= 0)
                {
                    HttpContext.Current.Cache.Insert(key, connectionList, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(XMLSGlobal.CacheTime));
                }
            }
        }

        /// <summary>
        /// 依connectionName刪除XMLSConnectionString
        /// </summary>
        public static void Remove( string directoryName, string connectionName )
        {
            string key = XMLSGlobal.Directory + directoryName;
            Dictionary<string, XMLSDbProvider> connectionList = (Dictionary<string, XMLSDbProvider>)HttpContext.Current.Cache[key];
            if ( connectionList != null )
            {
                lock ( connectionList )
                {
                    // Removing a name that is not present does nothing.
                    connectionList.Remove( connectionName );
                }
            }
            else
            {
                connectionList = GetConnectionFromFile(directoryName);
                // The removal applies only to the freshly loaded list; with a negative CacheTime
                // that list is discarded, and the file still defines the name.
                connectionList.Remove(connectionName);
                if (XMLSGlobal.CacheTime >= 0)
                {
                    HttpContext.Current.Cache.Insert(key, connectionList, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(XMLSGlobal.CacheTime));
                }
            }
        }


        /// <summary>
        /// 取得資料庫連線
        /// </summary>
        public static XMLSIDb GetDb( string directoryName, string conectionName )
        {
            // Throws KeyNotFoundException for a name not in the directory's list.
            XMLSDbProvider cs = GetAt(directoryName, conectionName);

            switch ( cs.DbType )
            {
                case XMLSDbType.MSSql:
                    XMLSMSSql sql = new XMLSMSSql();
                    sql.Connect = cs.ConnectionStrings;
                    return sql;

                case XMLSDbType.OleDb:
                    XMLSOleDb oledb = new XMLSOleDb();
                    oledb.Connect = cs.ConnectionStrings;
                    return oledb;

                default:
                    // Any other DbType yields null, so callers must check the result before use.
                    return null;
            }
        }
    }
}
