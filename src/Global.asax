<%@ Application Inherits="Jalnorel.UI.MvcApplication" Language="C#" %>
