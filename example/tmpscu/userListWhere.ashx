<%@ WebHandler Language="C#" Class="Example.UserListWhereHandler" %>
