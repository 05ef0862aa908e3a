/*
 * Converts tracked page events whose definition id matches MLComponentViewedEvent into that
 * xConnect event type. The pipeline base class calls CanProcessPageEventData to select events,
 * then CreateEvent to build each one. CreateEvent copies the page event's timestamp and, when
 * present, its custom values into the event's typed properties.
 */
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
            // Fails on a null page event before comparing definition ids.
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
            MLComponentViewedEvent componentViewedEvent = new MLComponentViewedEvent(pageEventData.DateTime);                                               

            // An event without custom values is still converted, carrying only its timestamp.
            if (pageEventData.CustomValues == null || pageEventData.CustomValues.Count() == 0)
            {
                return componentViewedEvent;
            }

            // Each value is read by a fixed key and cast directly. A value of another runtime type
            // makes the cast throw, while string casts pass null through.
            componentViewedEvent.ActionType = (MLActionType)pageEventData.CustomValues["ActionType"];
            componentViewedEvent.CompId = (string)pageEventData.CustomValues["CompId"];
            componentViewedEvent.RuleId = (string)pageEventData.CustomValues["RuleId"];
            componentViewedEvent.CompItemId = (string)pageEventData.CustomValues["CompItemId"];
            componentViewedEvent.CompItemPath = (string)pageEventData.CustomValues["CompItemPath"];
            componentViewedEvent.PlaceHolder = (string)pageEventData.CustomValues["PlaceHolder"];
            componentViewedEvent.DataSource = (string)pageEventData.CustomValues["DataSource"];
            componentViewedEvent.DefaultDS = (string)pageEventData.CustomValues["DefaultDS"];
            componentViewedEvent.MLApiCalled = (string)pageEventData.CustomValues["MLApiCalled"];
            componentViewedEvent.MLTestId = (string)pageEventData.CustomValues["MLTestId"];
            componentViewedEvent.MLCellNumber = (string)pageEventData.CustomValues["MLCellNumber"];
            componentViewedEvent.MLModelId = (string)pageEventData.CustomValues["MLModelId"];
            componentViewedEvent.MLModelVersion = (string)pageEventData.CustomValues["MLModelVersion"];
            componentViewedEvent.DurationMS = (string)pageEventData.CustomValues["DurationMS"];
            componentViewedEvent.MLPageId = (string)pageEventData.CustomValues["MLPageId"];
            componentViewedEvent.MLCompId = (string)pageEventData.CustomValues["MLCompId"];
            componentViewedEvent.MLRuleId = (string)pageEventData.CustomValues["MLRuleId"];
            componentViewedEvent.Language = (string)pageEventData.CustomValues["Language"];
            // Version is the only value with a null default: null becomes 0, and otherwise the
            // value must be a boxed int to unbox.
            object version = pageEventData.CustomValues["Version"];
            componentViewedEvent.Version = (version == null) ? 0 : (int)version;

            return componentViewedEvent;
        }
    }
}
