<%@ WebService Language="C#" Class="PeldeTra.SupportService.DAServer_DataSync" %>
