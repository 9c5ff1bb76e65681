<%@ Page Language="C#" Inherits="Example.CachedPage" %>
