<%@ WebHandler Language="C#" Class="Example.MachineListPage" %>
