<%@ Page Language="C#" Inherits="Example.SecuredPage" %>
<html><body><p>Remote control for <%= LoggedInAdmin.Name %></p><%= JSManager.ScriptIncludes %></body></html>
