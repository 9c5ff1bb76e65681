<%@ Page Language="C#" Inherits="Example.ScriptPage" %>
<html><head><%= JSManager.ScriptIncludes %>
<script type="text/javascript"><%= JSManager.InitializationCode %></script></head>
<body><%= PluginTag %><pre><%= Services %></pre></body></html>
