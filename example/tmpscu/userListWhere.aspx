<%@ Page Language="C#" Inherits="Example.UserListWherePage" %>
