<%@ Page Language="C#" %>
<p>Cached content</p>
