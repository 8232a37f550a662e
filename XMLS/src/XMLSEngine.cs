/*
 * Chooses the file a request asks for and renders it into OutBuffer. The name comes from the query
 * string or from the caller. A name ending in .xmls, or one with no extension, is loaded and run
 * by an XMLSShell bound to this engine. The listed text types are read and passed through
 * XMLSTextParse.ParseHtml, which fills OutBuffer and OutMap. Write then sends the buffer to the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.IO;

namespace XMLS
{
	/// <summary>
	/// 作為XML引擎的基礎類別.
	/// 移動XML樹時，若有任何節點需要作動，則會先搜尋XMLSTag表格，看此
	/// 節點是否有相應的TagHandle物件，有則由它來作XML節點解析，此是一種
	/// Open/Close的巨集框限，使得系統透過XMl建立新的功能.
	/// </summary>
	public class XMLSEngine
	{
		public StringBuilder OutBuffer=new StringBuilder();
		public Dictionary<string,string> OutMap=new Dictionary<string,string>();
		public Dictionary<string,XMLSFunc> Function=new Dictionary<string, XMLSFunc>();

		public XMLSEngine()
		{
		}

		public XMLSEngine(string shellName)
		{
			string fileName=HttpContext.Current.Request.QueryString.Get(XMLSGlobal.QueryXmls);
			// When no name is given, index.xmls is chosen only if index.xmls.config exists in the
			// shell folder; otherwise index.html is served.
			if(string.IsNullOrEmpty(fileName))
			{
				fileName="index.xmls";
				string filePath=XMLSFile.GetShellFilePath(shellName,fileName+".config");
				if(!File.Exists(filePath))
				{
					fileName="index.html";
				}
			}

			// A rejected name leaves OutBuffer empty, so a later Write sends nothing.
			if(!IsRelativeShellName(fileName))
			{
				return;
			}

			// The extension starts at the first dot, so "a.b.html" yields ".b.html", which matches
			// no case and produces no output; an unlisted extension likewise does nothing.
			int extIndex=fileName.IndexOf(".");
			if(extIndex>0)
			{
				string ext=fileName.Substring(extIndex);
				switch(ext)
				{
					case ".xmls":
						{
							XMLSShell shell=new XMLSShell(this,shellName);
							shell.LoadXml(fileName);
							shell.ParseXml();
						}
						break;
					case ".html":
					case ".css":
					case ".txt" :
					case ".xml" :
					case ".js"  :
						string filePath=XMLSFile.GetShellFilePath(shellName,fileName);
						string text;
						XMLSFile.OpenTextFile(filePath,null,out text);
						XMLSTextParse.ParseHtml(fileName,shellName,ref text,OutMap,OutBuffer);
						break;
				}
			}
			else
			{
				// A name with no dot, or with a dot at position 0, is treated as a folder: "news"
				// becomes "news/index.xmls".
				fileName+="/index.xmls";

				XMLSShell shell=new XMLSShell(this,shellName);
				shell.LoadXml(fileName);
				shell.ParseXml();
			}
		}

		/// <summary>
		/// Uses the same dispatch as the query-string constructor, but takes the name from the
		/// caller.
		/// </summary>
		public XMLSEngine(string shellName, string fileName)
		{
			if(string.IsNullOrEmpty(fileName))
			{
				fileName="index.xmls";
				string filePath=XMLSFile.GetShellFilePath(shellName,fileName+".config");
				if(!File.Exists(filePath))
				{
					fileName="index.html";
				}
			}

			if(!IsRelativeShellName(fileName))
			{
				return;
			}

			int extIndex=fileName.IndexOf(".");
			if(extIndex>0)
			{
				string ext=fileName.Substring(extIndex);
				switch(ext)
				{
					case ".xmls":
						{
							XMLSShell shell=new XMLSShell(this,shellName);
							shell.LoadXml(fileName);
							shell.ParseXml();
						}
						break;
					case ".html":
					case ".css":
					case ".txt" :
					case ".xml" :
					case ".js"  :
						string filePath=XMLSFile.GetShellFilePath(shellName,fileName);
						string text;
						XMLSFile.OpenTextFile(filePath,null,out text);
						XMLSTextParse.ParseHtml(fileName,shellName,ref text,OutMap,OutBuffer);
						break;
				}
				
			}
			else
			{
				fileName+="/index.xmls";

				XMLSShell shell=new XMLSShell(this,shellName);
				shell.LoadXml(fileName);
				shell.ParseXml();
			}
		}

		/// <summary>
		/// Returns false for names that hold invalid path characters, for rooted paths, and for any
		/// segment made only of dots and spaces that includes "..". For example, "a/../b" fails on
		/// its middle segment, while "a..b" passes because trimming its dots still leaves text.
		/// </summary>
		private static bool IsRelativeShellName(string fileName)
		{
			if(fileName.IndexOfAny(Path.GetInvalidPathChars())>=0 || Path.IsPathRooted(fileName))
			{
				return false;
			}
			foreach(string part in fileName.Split('/','\\'))
			{
				if(part.IndexOf("..")>=0 && part.Trim(' ','.').Length==0)
				{
					return false;
				}
			}
			return true;
		}

		public void Write()
		{
			// An empty buffer skips the write; Response.End stops the rest of the request once
			// content has been sent.
			if(OutBuffer.Length>0)
			{
				HttpContext.Current.Response.Write(OutBuffer.ToString());
				HttpContext.Current.Response.End();
			}
		}

		/// <summary>
		/// 清空緩衝區
		/// </summary>
		public void ClearOut()
		{
			OutBuffer.Length=0;
		}
		//將標籤描述名稱與類別一一對應的表格
		//類別全名與類別的反射封包
		public static Dictionary<string,Type> XMLSTag=new Dictionary<string,Type>();
	}

}
