<%@ WebHandler Language="C#" Class="Sitecore.ML.Extension.Event.Handler.TrackedLinkHandler, Sitecore.ML.Extension" %>
