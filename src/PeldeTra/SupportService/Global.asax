<%@ Application Language="C#" Inherits="PeldeTra.SupportService.Global" %>
