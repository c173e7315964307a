<%@ Application Inherits="DorreNor.Global" Language="C#" %>
