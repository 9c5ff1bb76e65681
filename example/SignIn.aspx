<%@ Page Language="C#" Inherits="Example.SignInPage" %>
<html><body><p id="result"><%= Message %></p></body></html>
