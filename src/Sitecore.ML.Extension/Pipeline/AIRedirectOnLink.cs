using Sitecore.ML.Extension.Telemetry;
using System;
using System.Web;
using System.Xml;

namespace Sitecore.ML.Extension.Pipeline
{
    public class AIRedirectOnLink
    {
        public void Process(Sitecore.Pipelines.RenderField.RenderFieldArgs args)
        {

            string FieldValue = args.FieldValue;

            // Only external links whose raw value is link markup carrying the sc_ai_trk marker are
            // rewritten; every other field renders unchanged.
            if (!FieldValue.StartsWith("<link") || !FieldValue.Contains("sc_ai_trk") || !FieldValue.Contains("linktype=\"external\""))
            {
                return;
            }

            try
            {

                

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch any DTD or external entity named in the
                // field value.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(FieldValue);
                XmlElement elem = xmlDoc.DocumentElement;


                //Get item id to be passed to rest
                string iId = args.Item.ID.ToString();

                //Fetch url value from link
                string UrlValue = elem.Attributes["url"].Value;
                // Order matters: "?sc_ai_trk&" goes first so the next parameter keeps its "?". For
                // example "a?sc_ai_trk&b=1" becomes "a?b=1", and "a?sc_ai_trk" becomes "a". Run
                // the other way, the first would become "a&b=1".
                UrlValue = UrlValue.Replace("?sc_ai_trk&", "?").Replace("?sc_ai_trk", "").Replace("&sc_ai_trk", "");
                var UrlValueEncoded = HttpUtility.UrlEncode(UrlValue);


                //Create the redirect onclick attribute with the rest call 
                string OnClickValue = " onclick=\"location.href='/Event/Handler/TrackedLinkHandler.ashx?url=" + UrlValueEncoded + "&iid=" + iId + "'; return false;\"";

                //Inject the onclick attrubte before the " />" based on the replace its locaton, if it's not there find the last location for ">" to include onclick within the a tag
                string NewFieldValue = args.Result.FirstPart.Replace("?sc_ai_trk&", "?").Replace("?sc_ai_trk", "").Replace("&sc_ai_trk", "");
                // A self-closing tag takes the onclick before "/>"; otherwise it goes before the
                // first ">", which closes the opening tag.
                int i = NewFieldValue.IndexOf("/>");



                //Must  > 8 is more than around href to apply the onclick
                if (i > 8)
                {
                    args.Result.FirstPart = NewFieldValue.Substring(0, i) + OnClickValue + NewFieldValue.Substring(i);
                }
                else
                {
                    i = NewFieldValue.IndexOf(">");

                    //Must  > 8 is more than around href to apply the onclick
                    if (i > 8)
                    {
                        args.Result.FirstPart = NewFieldValue.Substring(0, i) + OnClickValue + NewFieldValue.Substring(i);
                    }
                }
            }
            catch (Exception e) // catch any  exception
            {
                // On any failure args.Result is left as rendered, so the link still works but has
                // no onclick.
                var telemetry = "Unable to process AIRedirectOnLink: " + e.ToString();
                TelemetryItem item = new TelemetryItem
                {
                    EventName = "Plugin",
                    EventProperty = new EventProperty
                    {
                        TenantId = Rule.Actions.MLHelper._tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = System.Net.Dns.GetHostName(),
                        Severity = SeverityLevel.Warn.ToString(),
                        Message = telemetry,
                        UniqueCode = "SC_PLG_0601"
                    }
                };
                TelemetryQueue.Instance().QueueItem(item);

                Sitecore.Diagnostics.Log.Warn(telemetry, e, "AIRedirectOnLink");
                return;
            }

            return ;
        }

    }
}
