<%@ Page Language="C#" Inherits="Example.ResourceEditorPage" %>
