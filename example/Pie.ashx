<%@ WebHandler Language="C#" Class="Example.PieHandler" %>
