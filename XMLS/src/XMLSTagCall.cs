using System;
using System.Xml;


namespace XMLS
{
	/// <summary>
	/// This XmlNode represent XMLSCore '&lt;call/&gt;' tag.
	/// </summary>
	/// <remarks>
	/// One &lt;call/&gt; XML tag link to one &lt;sub/&gt; tag.
	/// XMLSCore engine will clone one shell from front shell.
	/// When call link is finish, result will return back to front shell.
	/// </remarks>
	public class XMLSTagCall
	{
		/// <summary>
		/// Call sub sections when XmlNode execute.
		/// </summary>
		/// <param name="shell">Front shell</param>
		/// <param name="node">XmlNode &lt;call&gt;</param>
		/// <seealso cref="XMLSFunc"/>
		/// <seealso cref="XMLSShell"/>
		/// <returns></returns>
		public static XMLSRun ParseXml(XMLSShell shell,XmlNode node)
		{
			string key = ((XmlElement)node).GetAttribute("method");
			object varValue;
			XMLSFunc func;

			//Retive XmlSubFuncNode from XmlShell.
			if (!shell.Instance.Function.TryGetValue(key,out func))
			{
				shell.ThrowError(node,"method:"+key,2);
				return XMLSRun.Error;
			}

			//Create sub shell
			XMLSShell subShell;
			if (func.Type == XMLSFuncType.Sub)
				subShell = new XMLSShell(shell);
			else
			{
				subShell = new XMLSShell(shell.Instance,shell.Directory);
				subShell.FilePath = func.FilePath;
			}
			string varName = ((XmlElement)node).GetAttribute("name");
			string varList = ((XmlElement)node).GetAttribute("var");
			string funcVarList;
			string[] funcVars,callVars;
			if (varList != string.Empty)
			{
				//Sub function setting XmlAttribute 'var'.
				funcVarList = ((XmlElement)func.Node).GetAttribute("var");
				if (funcVarList != string.Empty)
				{
					funcVars = funcVarList.Split(',');
					callVars = varList.Split(',');
					if (callVars.Length != funcVars.Length)
						return shell.Error(node,"var:"+varList,8);
					//transfer to sub shell.
					for (int k=0;k<callVars.Length;k++)
					{
						if (shell.GetValue(callVars[k],out varValue))
							subShell.VarTable[funcVars[k]] = varValue;
						else
							return shell.Error(node,callVars[k],XError.VAR_NOT_EXISTS);
					}
				}
			}

			//sub function start execute.
			XMLSRun run = subShell.ParseXml(func.Node);

			//Transfer function's return value to front shell.
			if (func.Type==XMLSFuncType.Function
				&& subShell.VarTable.TryGetValue(func.Name,out varValue))
				shell.VarTable[varName] = varValue;

			if (run != XMLSRun.End && run != XMLSRun.Error)
				return XMLSRun.Continue;
			else 
				return run;
		}
	}
}
