<%@ WebHandler Language="C#" Class="Example.OffsiteStatusUpload" %>
