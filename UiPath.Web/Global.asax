<%@ Application Codebehind="Global.asax.cs" Inherits="UiPath.Web.WebApiApplication" Language="C#" %>
