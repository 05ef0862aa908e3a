/*
 * Serves dashboard chart data as JSON to authenticated users. ProcessRequest checks the query
 * string against fixed lists of parameter names and chart types and validates the format of each
 * known parameter. Only then does it pass them to MLHelper.ReadDashboardData and write the result.
 * Each failure writes a JSON array holding one error message object and ends the request, with no
 * HTTP error status set.
 */
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.RestApi.Ex;
using Sitecore.Analytics.Data;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension.Event.Handler
{
    public class MLDashboardData : IHttpHandler, IRequiresSessionState
    {
        public bool campaigncheck = false;

        public bool IsReusable
        {
            // False, so ASP.NET does not reuse an instance across requests.
            get { return false; }
        }

        /// <summary>
        /// Chart types accepted in the "type" parameter. Any other value, or none, is rejected.
        /// </summary>
        static HashSet<string> TypeList = new HashSet<string>()
        {
            "Traffic", "AverageTev", "AverageTevByPage", "BounceRate", "ComponentDropdown", "Warning"
        };

        /// <summary>
        /// Parameter names allowed in the query string. Other names are collected and reported
        /// after the value checks.
        /// </summary>
        static HashSet<string> ParamList = new HashSet<string>()
        {
            "type", "componentid", "start", "end", "datasourceid"
        };

        [HttpGet]
        public void ProcessRequest(HttpContext context)
        {
            // Checks the Sitecore context user, so an anonymous request gets an error message
            // instead of data.
            if (!Context.User.IsAuthenticated)
            {
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"User authentication failed. Please login.\"}}]");
                return;
            }

            var keyList = context.Request.QueryString.Keys;
            string wrongParam = "";
            foreach (var key in keyList)
            {
                // ASP.NET gives a null key to a query token without '=', such as a bare value.
                // That is rejected at once.
                if (key == null)
                {
                    context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter\"}}]");
                    return;
                }
                string keyStr = (string) key;
                // An empty key, as from "=value", is tolerated. Unknown names are joined with
                // commas so all of them appear in one message.
                if (!ParamList.Contains(keyStr) && !(keyStr == "")) {
                    if (String.IsNullOrEmpty(wrongParam))
                    {
                        wrongParam = keyStr;
                    } else {
                        wrongParam = wrongParam + ", " + keyStr;
                    }
                }
            }

            string qType = context.Request.QueryString["type"];
            if (String.IsNullOrEmpty(qType) || !TypeList.Contains(qType))
            {
                // Echoed values are JavaScript-string-encoded because they sit inside a JSON
                // string literal.
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter type - " + HttpUtility.JavaScriptStringEncode(qType) + "\"}}]");
                return;
            }
            string qComponentid = context.Request.QueryString["componentid"];
            if (!String.IsNullOrEmpty(qComponentid))
            {
                long outComponentid;
                // When given, componentid must be a whole number in Int64 range. Its text, not the
                // parsed number, is passed on.
                if (!Int64.TryParse(qComponentid, out outComponentid))
                {
                    context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter componentid - " + HttpUtility.JavaScriptStringEncode(qComponentid) + "\"}}]");
                    return;
                }
            }
            string qStart = context.Request.QueryString["start"];
            // Values longer than 24 characters are rejected before any parsing.
            if (!String.IsNullOrEmpty(qStart) && qStart.Length > 24)
            {
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter startDate - " + HttpUtility.JavaScriptStringEncode(qStart) + "\"}}]");
                return;
            }
            if (!String.IsNullOrEmpty(qStart)) {
                // Only the first 10 characters are kept and parsed, so a full ISO timestamp is cut
                // to its yyyy-MM-dd date. This trimmed text is what ReadDashboardData receives,
                // and DateTime.Parse follows the server culture.
                qStart = qStart.Substring(0, Math.Min(10, qStart.Length));
                try
                {
                    DateTime.Parse(qStart);
                }
                catch (Exception)
                {
                    context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter startDate\"}}]");
                    return;
                }
            }
            string qEnd = context.Request.QueryString["end"];
            if (!String.IsNullOrEmpty(qEnd) && qEnd.Length > 24)
            {
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter endDate - " + HttpUtility.JavaScriptStringEncode(qEnd) + "\"}}]");
                return;
            }
            if (!String.IsNullOrEmpty(qEnd))
            {
                // Same trimming and parse check as for start.
                qEnd = qEnd.Substring(0, Math.Min(10, qEnd.Length));
                try
                {
                    DateTime.Parse(qEnd);
                }
                catch (Exception)
                {
                    context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter endDate\"}}]");
                    return;
                }
            }
            string qDataSourceId = context.Request.QueryString["datasourceid"];
            if (!String.IsNullOrEmpty(qDataSourceId))
            {
                Guid outputGuid;
                // datasourceid must be a GUID in any format Guid.TryParse accepts.
                if (!Guid.TryParse(qDataSourceId, out outputGuid))
                {
                    context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to invalid request parameter datasourceid - " + HttpUtility.JavaScriptStringEncode(qDataSourceId) + "\"}}]");
                    return;
                }
            }
            
            // Unknown parameter names are reported only after every known parameter has passed its
            // check.
            if (!String.IsNullOrEmpty(wrongParam))
            {
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to unknown request parameter: " + HttpUtility.JavaScriptStringEncode(wrongParam) + "\"}}]");
                return;
            }

            try
            {
                string responseJson = MLHelper.ReadDashboardData(qType, qComponentid, qStart, qEnd, qDataSourceId);
                context.Response.Write(responseJson);
            }
            catch (ServiceNotFoundException)
            {
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to unavailable remote AI server\"}}]");
            }
            catch (DataNotFoundException)
            {
                // Missing data is shown as an empty array, not as an error.
                context.Response.Write("[]");
            }
            catch (Exception ex)
            {
                context.Response.Write("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to server error: " + ex.ToString() + "\"}}]");
            }
        }
    }
}
