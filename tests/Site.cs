using System;
using System.Collections.Specialized;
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
        public static StringWriter Request(string query, string form = null, string cookie = null)
        {
            StringWriter writer = new StringWriter();
            HttpRequest request = new HttpRequest("Default.aspx", "http://localhost/Default.aspx" + (string.IsNullOrEmpty(query) ? "" : "?" + query), query ?? "");
            if (form != null)
            {
                PropertyInfo readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
                readOnly.SetValue(request.Form, false);
                foreach (string pair in form.Split('&'))
                {
                    request.Form[pair.Split('=')[0]] = pair.Split('=')[1];
                }
            }
            if (cookie != null)
            {
                request.Cookies.Add(new HttpCookie(cookie.Split('=')[0], cookie.Split('=')[1]));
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
        public static string Page(string file, string query = null, string shell = Shell)
        {
            Request((file == null ? "" : "xmls=" + file) + (query == null ? "" : "&" + query));
            return new XMLSEngine(shell).OutBuffer.ToString();
        }

        /// <summary>Runs a function (main by default) of a script page and returns its shell.</summary>
        public static XMLSShell Run(string file, string query = null, string form = null, string function = "main", string cookie = null, string shell = Shell)
        {
            Request(query, form, cookie);
            XMLSShell run = new XMLSShell(new XMLSEngine(), shell);
            run.LoadXml(file);
            run.ParseXml(run.Instance.Function[function].Node);
            return run;
        }

        public static string Output(this XMLSShell shell)
        {
            return shell.Instance.OutBuffer.ToString();
        }

        public static string PathOf(string file)
        {
            return XMLSFile.GetShellFilePath(Shell, file);
        }
    }
}
