using Sitecore.Analytics.Data;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.Rule.Actions;

using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Sitecore.ML.Extension.Event.Handler
{                    
	public class TrackedLinkHandler : IHttpHandler, IRequiresSessionState
	{
        public bool campaigncheck = false;

        public bool IsReusable
        {
            get { return false; }
        }

        [HttpGet]
        public void ProcessRequest(HttpContext context)
        {
            var targetUrl = context.Request.QueryString["url"];

            if (targetUrl == null)
                return;

            var variationId = context.Request.QueryString["iid"];
            TriggerSitecoreAIClickedGoal(variationId);
            HttpContext.Current.Response.Redirect(targetUrl);
        }

        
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
            if (Analytics.Tracker.Current.CurrentPage != null && Analytics.Tracker.Current.Interaction != null)
            {
                Analytics.Tracker.Current.CurrentPage.Register(pageEvent);
            }
        }
	}                    
}
