<%@ WebHandler Language="C#" Class="Example.JobsHandler" %>
