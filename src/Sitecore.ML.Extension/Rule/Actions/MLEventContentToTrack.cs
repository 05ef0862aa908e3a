/*
 * Holds auto-properties only, with no logic: each starts at its type's default (null strings,
 * false, zero, DateTime.MinValue, MLActionType's zero value) until a caller sets it.
 */
using Sitecore.ML.Extension.Event.Model;
using System;

namespace Sitecore.ML.Extension.Rule.Actions
{
    public class MLEventContentToTrack
    {
        public string MLTestId { get; set; }
        public string MLCellNumber { get; set; }
        public string ItemId { get; set; }
        public string ItemPath { get; set; }
        public MLActionType ActionType { get; set; }
        public string OrgDatasource { get; set; }
        public DateTime StartedUtc { get; set; }
        public string MLModelId { get; set; }
        public string MLModelVersion { get; set; }
        public bool ApiCalled { get; set; }
        public long ApiDurationMS { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
    }
}
