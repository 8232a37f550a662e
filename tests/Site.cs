using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.SessionState;
using XMLS;

namespace XMLS.Tests
{
    /// <summary>
    /// Sets HttpContext.Current as a request for Default.aspx would, and runs pages of the test
    /// shell under the test output folder.
    /// </summary>
    public static class Site
    {
        public const string Shell = "test";

        // What a web host sets up: BaseDirectory ending with a slash (the engine appends its paths
        // to it) and the application paths that the cache's settings need. Mono's System.Web then
        // swaps in a configuration system that can't find Web.config outside a host, so the test
        // assembly's App.config is put back to stand in for Web.config's appSettings.
        static Site()
        {
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
            AppDomain.CurrentDomain.SetData(".appPath", setup.ApplicationBase);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            string unused = ConfigurationManager.AppSettings["xmlsDirectory"];
            object own = field.GetValue(null);
            unused = HttpRuntime.AppDomainAppPath;
            field.SetValue(null, own);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringWriter Request(string query, string form = null)
        {
            StringWriter writer = new StringWriter();
            HttpRequest request = new HttpRequest("Default.aspx", "http://localhost/Default.aspx", query ?? "");
            if (form != null)
            {
                request.Form.GetType().GetMethod("MakeReadWrite", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(request.Form, null);
                foreach (string pair in form.Split('&'))
                {
                    string[] kv = pair.Split('=');
                    request.Form[kv[0]] = kv[1];
                }
            }
            HttpContext.Current = new HttpContext(request, new HttpResponse(writer));
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            Start();
            return writer;
        }

        // Mono runs XMLSGlobal's type initializer when it compiles a method that uses the class,
        // so the first use stays in a method of its own, called once the context is set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start()
        {
            if (XMLSGlobal.Directory == null)
            {
                XMLSGlobal.Start();
            }
        }

        /// <summary>Runs a page as Default.aspx does for ?xmls=file and returns its output.</summary>
        public static string Page(string file, string query = null)
        {
            return Engine(file, query).OutBuffer.ToString();
        }

        public static XMLSEngine Engine(string file, string query = null)
        {
            Request((file == null ? "" : "xmls=" + file) + (query == null ? "" : "&" + query));
            return new XMLSEngine(Shell);
        }

        /// <summary>Runs the main of a script page and returns its shell, to read variables.</summary>
        public static XMLSShell Run(string file, string query = null, string form = null)
        {
            Request(query, form);
            XMLSShell shell = new XMLSShell(new XMLSEngine(), Shell);
            shell.LoadXml(file);
            shell.ParseXml();
            return shell;
        }

        public static string PathOf(string file)
        {
            return XMLSFile.GetShellFilePath(Shell, file);
        }
    }
}
