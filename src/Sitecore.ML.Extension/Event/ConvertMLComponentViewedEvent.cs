using System;
using System.Linq;
using Sitecore.Analytics.Data;
using Sitecore.Analytics.Model;
using Sitecore.Analytics.XConnect.DataAccess.Pipelines.ConvertToXConnectEventPipeline;
using Sitecore.XConnect;
using Sitecore.Framework.Conditions;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.Event.Model;

namespace Sitecore.ML.Extension.Event
{
    /// <summary>
    /// Defines the convert ML component viewed event
    /// </summary>
    public class ConvertMLComponentViewedEvent : ConvertPageEventDataToEventBase
    {
        /// <summary>
        /// Returns a value witch indicates whether the processed event is <see cref="MLComponentViewedEvent"/>
        /// </summary>
        /// <param name="pageEventData">The source page event data</param>
        /// <returns>A value witch indicates whether the processed event is <see cref="MLComponentViewedEvent"/></returns>
        protected override bool CanProcessPageEventData(PageEventData pageEventData)
        {
            Condition.Requires(pageEventData, nameof(pageEventData)).IsNotNull<PageEventData>();
            return pageEventData.PageEventDefinitionId.Equals(MLComponentViewedEvent.EventDefinitionId);
        }

        /// <summary>
        /// Constructs a interaction event from the source <see cref="PageEventData"/>
        /// </summary>
        /// <param name="pageEventData">The source page event data</param>
        /// <returns>An interaction event</returns>
        protected override Sitecore.XConnect.Event CreateEvent(PageEventData pageEventData)
        {
            MLComponentViewedEvent pageViewedEvent = new MLComponentViewedEvent(pageEventData.DateTime);                                               

            if (pageEventData.CustomValues == null || pageEventData.CustomValues.Count() == 0)
            {
                return pageViewedEvent;
            }

            pageViewedEvent.ActionType = (MLActionType)pageEventData.CustomValues["ActionType"];
            pageViewedEvent.CompId = (string)pageEventData.CustomValues["CompId"];
            pageViewedEvent.RuleId = (string)pageEventData.CustomValues["RuleId"];
            pageViewedEvent.CompItemId = (string)pageEventData.CustomValues["CompItemId"];
            pageViewedEvent.CompItemPath = (string)pageEventData.CustomValues["CompItemPath"];
            pageViewedEvent.PlaceHolder = (string)pageEventData.CustomValues["PlaceHolder"];
            pageViewedEvent.DataSource = (string)pageEventData.CustomValues["DataSource"];
            pageViewedEvent.DefaultDS = (string)pageEventData.CustomValues["DefaultDS"];
            pageViewedEvent.MLApiCalled = (string)pageEventData.CustomValues["MLApiCalled"];
            pageViewedEvent.MLTestId = (string)pageEventData.CustomValues["MLTestId"];
            pageViewedEvent.MLCellNumber = (string)pageEventData.CustomValues["MLCellNumber"];
            pageViewedEvent.MLModelId = (string)pageEventData.CustomValues["MLModelId"];
            pageViewedEvent.MLModelVersion = (string)pageEventData.CustomValues["MLModelVersion"];
            pageViewedEvent.DurationMS = (string)pageEventData.CustomValues["DurationMS"];
            pageViewedEvent.MLPageId = (string)pageEventData.CustomValues["MLPageId"];
            pageViewedEvent.MLCompId = (string)pageEventData.CustomValues["MLCompId"];
            pageViewedEvent.MLRuleId = (string)pageEventData.CustomValues["MLRuleId"];
            pageViewedEvent.Language = (string)pageEventData.CustomValues["Language"];
            object version = pageEventData.CustomValues["Version"];
            pageViewedEvent.Version = (version == null) ? 0 : (int)version;

            return pageViewedEvent;
        }
    }
}
