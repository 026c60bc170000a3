<%@ Application Inherits="MelodyManager.Global" Language="C#" %>
