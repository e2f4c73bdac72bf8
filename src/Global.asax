<%@ Application Inherits="Correio.Api.Global" Language="C#" %>
