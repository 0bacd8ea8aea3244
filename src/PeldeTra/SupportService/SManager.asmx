<%@ WebService Language="C#" Class="PeldeTra.SupportService.SManager" %>
