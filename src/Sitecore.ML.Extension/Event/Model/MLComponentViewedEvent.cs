using System;

namespace Sitecore.ML.Extension.Event.Model
{
    /// <summary>
    /// Defines the ML component viewed event for logging
    /// </summary>
    [Serializable]
    public class MLComponentViewedEvent : Sitecore.XConnect.Event
    {
        /// <summary>
        ///  The event definition ID
        /// </summary>
        public static Guid EventDefinitionId = new Guid("{7682F00D-04FA-49B2-A0A9-5D7DE940DCB8}");

        /// <summary>
        /// Initializes a new instance of the <see cref="MLComponentViewedEvent"/> class.
        /// </summary>
        /// <param name="dateTime">The timestamp</param>
        public MLComponentViewedEvent(DateTime dateTime)
          : base(MLComponentViewedEvent.EventDefinitionId, dateTime)
        { }

        /// <summary>
        /// None of these properties is set by the constructor, so every string stays null and
        /// Version stays 0 until the caller assigns it.
        /// </summary>
        public MLActionType ActionType { get; set; }
        public string CompId { get; set; }
        public string RuleId { get; set; }
        public string CompItemId { get; set; }
        public string CompItemPath { get; set; }
        public string PlaceHolder { get; set; }
        public string DataSource { get; set; }
        public string DefaultDS { get; set; }
        public string MLApiCalled { get; set; }
        public string MLTestId { get; set; }
        public string MLCellNumber { get; set; }
        public string MLModelId { get; set; }
        public string MLModelVersion { get; set; }
        /// <summary>
        /// The duration is stored as text, so it must be parsed before any numeric comparison or
        /// sum.
        /// </summary>
        public string DurationMS { get; set; }
        public string MLPageId { get; set; }
        /// <summary>
        /// This is separate from CompId and is never copied from it; each must be assigned on its
        /// own.
        /// </summary>
        public string MLCompId { get; set; }
        public string MLRuleId { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
    }
}
