/*
 * Holds application-wide static settings that come from the web configuration and a shell map
 * file. Start fills them, reading CacheTime as well. Restart reloads Directory and StartShell and
 * then empties the ASP.NET cache. ApplicationPath is set when the type is initialized, so the
 * class must first be touched while HttpContext.Current has a request; a root application gives an
 * empty string rather than "/".
 */
using System;
using System.Configuration;
using System.Collections;
using System.Web;

namespace XMLS
{
	///<summary>
	///全局类
	///</summary>
	public class XMLSGlobal
	{
		/// <summary>
		/// 程序路径链接
		/// </summary>
		public static string ApplicationPath = HttpContext.Current.Request.ApplicationPath =="/"?String.Empty:HttpContext.Current.Request.ApplicationPath;
		
		/// <summary>
		/// 程序数据存放路径
		/// </summary>
		public static string Directory;

		/// <summary>
		/// 启动界面
		/// </summary>
		public static string StartShell;
		
		/// <summary>
		/// 缓存时间-必须用data/shell.map.config进行设置
		/// </summary>
		public static int CacheTime = 5;
		
		/// <summary>
		/// 请求开关
		/// </summary>
		public static string QueryXmls = "xmls";


		///<summary>
		///重新启动程序
		///</summary>
		public static void Restart()
		{
			// Re-reads both settings the same way Start does, but uses the static GetKeyValue
			// lookup and leaves CacheTime at its current value.
			Directory = ConfigurationManager.AppSettings["xmlsDirectory"];
			StartShell = XMLSMapFile.GetKeyValue(XMLSFile.GetMapPath(@"data\shell.map.config"),"startShell");
			// Every entry in the application cache is removed by its key, so nothing cached under
			// the old settings remains.
			IDictionaryEnumerator myEnumerator = System.Web.HttpContext.Current.Cache.GetEnumerator();
			while (myEnumerator.MoveNext()) System.Web.HttpContext.Current.Cache.Remove(myEnumerator.Key.ToString());
		}

        /// <summary>
        /// 开始
        /// </summary>
		public static void Start()
		{
			Directory = ConfigurationManager.AppSettings["xmlsDirectory"];
			XMLSMapFile map = new XMLSMapFile(XMLSFile.GetMapPath(@"data\shell.map.config"));
			StartShell = map.GetValue("startShell");
			// Replaces the default of 5; Convert.ToInt32 throws if the map holds a value that is
			// not an integer.
			CacheTime = Convert.ToInt32(map.GetValue("CacheTime"));
		}
	}
}
