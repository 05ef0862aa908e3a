/*
 * Handles clicks on tracked links. It reads the target url and variation item id from the query
 * string and confirms the target is one of that item's tracked links. It then registers the click
 * goal for the current visit and redirects. Requests without a url, or that fail the check, end
 * with no output and no redirect.
 */
using Sitecore.Analytics.Data;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.Rule.Actions;

using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Xml;

namespace Sitecore.ML.Extension.Event.Handler
{                    
	public class TrackedLinkHandler : IHttpHandler, IRequiresSessionState
	{
        public bool campaigncheck = false;

        public bool IsReusable
        {
            // False, so ASP.NET does not reuse an instance across requests.
            get { return false; }
        }

        [HttpGet]
        public void ProcessRequest(HttpContext context)
        {
            var targetUrl = context.Request.QueryString["url"];

            if (targetUrl == null)
                return;

            var variationId = context.Request.QueryString["iid"];
            if (!IsTrackedLinkOfItem(targetUrl, variationId))
                return;
            TriggerSitecoreAIClickedGoal(variationId);
            HttpContext.Current.Response.Redirect(targetUrl);
        }

        
        // Redirects only to a tracked external link that the variation item holds, as AIRedirectOnLink rendered it
        private bool IsTrackedLinkOfItem(string targetUrl, string variationId)
        {
            var item = string.IsNullOrEmpty(variationId) ? null : Context.Database.GetItem(variationId);
            if (item == null) return false;

            // Scans every stored field of the item and considers only link-field XML that carries
            // the sc_ai_trk marker.
            foreach (ID fieldId in item.InnerData.Fields.GetFieldIDs())
            {
                var fieldValue = item.InnerData.Fields[fieldId];
                if (!fieldValue.StartsWith("<link") || !fieldValue.Contains("sc_ai_trk")) continue;

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, parsing the stored XML fetches nothing from outside it.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(fieldValue);
                var url = xmlDoc.DocumentElement.GetAttribute("url");
                // The marker is stripped before an exact comparison. For example,
                // "/page?sc_ai_trk&x=1" becomes "/page?x=1", "/page?sc_ai_trk" becomes "/page",
                // and "&sc_ai_trk" is removed from later in the query.
                if (url.Replace("?sc_ai_trk&", "?").Replace("?sc_ai_trk", "").Replace("&sc_ai_trk", "") == targetUrl) return true;
            }
            return false;
        }

        /// <summary>
        /// Registers the clicked goal on the current page, with the normalized variation id as its
        /// data. Does nothing if the goal item is missing from the context database, and starts
        /// tracking if it is inactive.
        /// </summary>
        private void TriggerSitecoreAIClickedGoal(string variationId)
        {
            var goalId = new ID(Constants.SitecoreAIClickedGoalId);
            var goalItem = Context.Database.GetItem(goalId);
            if (goalItem == null) return;

            var pageEvent = new PageEventData(goalItem.Name, goalId.Guid)
            {
                DataKey = "variationId",
                Data = MLHelper.TrimBraceNToLower(variationId)
            };
            if (!Analytics.Tracker.IsActive)
            {
                Analytics.Tracker.StartTracking();
            }
            // Registration needs both a current page and an interaction. Without them the click
            // goes unrecorded, but the redirect still happens.
            if (Analytics.Tracker.Current.CurrentPage != null && Analytics.Tracker.Current.Interaction != null)
            {
                Analytics.Tracker.Current.CurrentPage.Register(pageEvent);
            }
        }
	}                    
}
