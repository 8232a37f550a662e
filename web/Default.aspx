<%@ Page Language="C#" EnableSessionState="True" %>
<% new XMLS.XMLSEngine(XMLS.XMLSGlobal.StartShell).Write(); %>
