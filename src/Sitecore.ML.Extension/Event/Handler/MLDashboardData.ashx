<%@ WebHandler Language="C#" Class="Sitecore.ML.Extension.Event.Handler.MLDashboardData, Sitecore.ML.Extension" %>
