<%@ Application Inherits="Gateway.WebApiApplication" Language="C#" %>
