/*
 * Turns the finished tracker interaction into an InteractionEvent and sends it to the data stream
 * when a session ends. Process is the pipeline entry point and wraps ProcessSessionEnd, so any
 * exception becomes Error telemetry and a log entry instead of escaping. ProcessSessionEnd only
 * works when MLHelper._aiLiteVersion is set. It first counts failed xDB and tracker preconditions
 * and bot user agents in static counters, which it reports every
 * MLHelper._numberInteractionToAlert bad interactions. For a good interaction it walks the pages
 * in order, folds repeat visits into one ML page or web page record, and credits ML component
 * clicks to the preceding ML page.
 */
using Newtonsoft.Json;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.Score.Model;
using Sitecore.ML.Extension.Streaming;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Sitecore.ML.Extension.Event.Model;
using Sitecore.ML.Extension.Telemetry;
using Sitecore.Xdb.Configuration;
namespace Sitecore.ML.Extension.Pipeline
{
    /// <summary>
    /// Instance methods share the static counters below, so every session end handled by the
    /// process adds to the same totals.
    /// </summary>
    public class SessionEnd
    {
        /// <summary>
        /// Running totals since the process started. ClearCount never resets them, so each report
        /// shows cumulative good and bad counts.
        /// </summary>
        private static long _badCount = 0;
        private static long _goodCount = 0;
        /// <summary>
        /// Per-cause counters. Each counts failures since the last report and is zeroed by
        /// ClearCount after that report is sent.
        /// </summary>
        private static int _xdbNotEnabledCount = 0;
        private static int _xdbTrackingNotEnabledCount = 0;
        private static int _xdbTrackerCurrentNullCount = 0;
        private static int _xdbTrackerCurrentInteractionNullCount = 0;
        private static int _botCount = 0;

        /// <summary>
        /// A failure anywhere in ProcessSessionEnd, including the blocking send, is caught here. It
        /// is queued as telemetry with code SC_PLG_0301 and logged, so the pipeline continues.
        /// </summary>
        public void Process(Sitecore.Pipelines.PipelineArgs args)
        {
            try
            {
                ProcessSessionEnd();
            }
            catch (Exception e)
            {
                var telemetry = "Unable to process interaction at session end: " + e.ToString();
                TelemetryItem item = new TelemetryItem
                {
                    EventName = "Plugin",
                    EventProperty = new EventProperty
                    {
                        TenantId = MLHelper._tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = System.Net.Dns.GetHostName(),
                        Severity = SeverityLevel.Error.ToString(),
                        Message = telemetry,
                        UniqueCode = "SC_PLG_0301"
                    }
                };
                TelemetryQueue.Instance().QueueItem(item);

                Sitecore.Diagnostics.Log.Error(telemetry, e, "SessionEnd");
                return;
            }

            return;
        }

        /// <summary>
        /// Leaves _badCount and _goodCount untouched, so the next report mixes lifetime totals with
        /// per-cause counts since this reset.
        /// </summary>
        private void ClearCount()
        {
            _xdbNotEnabledCount = 0;
            _xdbTrackingNotEnabledCount = 0;
            _xdbTrackerCurrentNullCount = 0;
            _xdbTrackerCurrentInteractionNullCount = 0;
            _botCount = 0;
        }

        private void ProcessSessionEnd()
        {
            // When the flag is off, the method returns before any counting, so nothing is recorded
            // or sent.
            if (!MLHelper._aiLiteVersion)
            {
                return;
            }

            // Every check runs, so one interaction can raise several cause counters. For example,
            // xDB disabled plus a null tracker adds 1 to each of those two counters but only 1 to
            // _badCount.
            bool goodTransaction = true;

            if (!XdbSettings.Enabled)
            {
                _xdbNotEnabledCount++;
                goodTransaction = false;
            }

            if (!XdbSettings.Tracking.Enabled)
            {
                _xdbTrackingNotEnabledCount++;
                goodTransaction = false;
            }

            if (Sitecore.Analytics.Tracker.Current == null)
            {
                _xdbTrackerCurrentNullCount++;
                goodTransaction = false;
            }

            // This is only evaluated when a tracker exists, so a null tracker is not also counted
            // as a missing interaction.
            if (Sitecore.Analytics.Tracker.Current != null && Sitecore.Analytics.Tracker.Current.Interaction == null)
            {
                _xdbTrackerCurrentInteractionNullCount++;
                goodTransaction = false;
            }

            // The bot test runs only when an interaction with a non-empty user agent exists. The
            // user agent is matched case-insensitively against the pattern supplied by
            // MachineLearningCondition.
            if (Sitecore.Analytics.Tracker.Current != null && Sitecore.Analytics.Tracker.Current.Interaction != null && !string.IsNullOrEmpty(Sitecore.Analytics.Tracker.Current.Interaction.UserAgent))
            {
                string patternML = Sitecore.ML.Extension.Rule.Conditions.MachineLearningCondition<Sitecore.Rules.RuleContext>.getMLBotPattern();
                if (Regex.Match(Sitecore.Analytics.Tracker.Current.Interaction.UserAgent, patternML, RegexOptions.IgnoreCase).Success)
                {
                    _botCount++;
                    if (goodTransaction)
                    {
                        goodTransaction = false;
                    }
                }
            }

            if (!goodTransaction)
            {
                _badCount++;
                // The report fires on the first bad interaction of each block. With a setting of
                // 100 it fires at bad counts 1, 101, 201 and so on. A zero setting throws
                // DivideByZeroException, which Process catches.
                if (_badCount % MLHelper._numberInteractionToAlert == 1)
                {
                    var telemetry = $"Unable to process interaction at session end: {_goodCount} good interaction with {_badCount} bad, and since last reporting: {_xdbNotEnabledCount} !XdbSettings.Enabled, "
                                    + $"{_xdbTrackingNotEnabledCount} !XdbSettings.Tracking.Enabled, {_xdbTrackerCurrentNullCount} Tracker.Current == null, "
                                    + $"{_xdbTrackerCurrentInteractionNullCount} Tracker.Current.Interaction, {_botCount} Bot UserAgent";

                    TelemetryItem item = new TelemetryItem
                    {
                        EventName = "Plugin",
                        EventProperty = new EventProperty
                        {
                            TenantId = MLHelper._tenantId,
                            Timestamp = DateTime.UtcNow,
                            Host = System.Net.Dns.GetHostName(),
                            Severity = SeverityLevel.Warn.ToString(),
                            Message = telemetry,
                            UniqueCode = "SC_PLG_0302"
                        }
                    };
                    TelemetryQueue.Instance().QueueItem(item);

                    Sitecore.Diagnostics.Log.Warn(telemetry, "SessionEnd");
                    // Resets the per-cause counters only after a report is sent, so they
                    // accumulate across the whole block between reports.
                    ClearCount();
                }
                // Bad interactions are never sent to the data stream.
                return;
            }

            _goodCount++;

            // The id lists keep first-visit order and drive the output order, while the
            // dictionaries fold repeat visits of the same page into one record.
            List<string> webPageIds = new List<string>();
            List<string> mlPageIds = new List<string>();
            Dictionary<string, WebPage> webPages = new Dictionary<string, WebPage>();
            Dictionary<string, Score.Model.MLPage> mlPages = new Dictionary<string, Score.Model.MLPage>();



            var interaction = Sitecore.Analytics.Tracker.Current.Interaction;
            System.Collections.Generic.IEnumerable<Sitecore.Analytics.Tracking.IPageContext> pages = interaction.GetPages();
            // Starts at the interaction's total value and drops by each goal's value as pages are
            // walked, so each new page's TrEV is the value still to come from that page on.
            // Example: total 50, goal of 10 on page 1, goal of 20 on page 2 gives TrEV 50, 40 and
            // 20 for pages 1 to 3.
            int remainingInteractionEV = interaction.Value;

            string startPageId = "";
            string endPageId = "";

            // previousMLPage is the ML page whose components can still receive click credit.
            // mlLinkFlag counts the non-ML steps taken since it, and it drops out of reach after
            // two such steps.
            Score.Model.MLPage previousMLPage = null;
            int mlLinkFlag = 0;

            foreach (var page in pages)
            {
                bool isMLPage = false;

                // Snapshot taken before this page's own goals are subtracted, so a page's TrEV
                // includes its own goal values.
                int remainingEV = remainingInteractionEV;


                // Ids are normalised here so they compare equal to component Iid values and to the
                // LinksInItem keys and entries.
                string pageId = MLHelper.TrimBraceNToLower(page.Item.Id.ToString());
                endPageId = pageId;

                if (string.IsNullOrEmpty(startPageId))
                {
                    startPageId = pageId;
                }

                // A component of the previous ML page is credited when this page is that
                // component's item, or when the session's LinksInItem lists this page under the
                // component's item. Every matching component in the list is credited, not just the
                // first.
                if (previousMLPage != null)
                {
                    Dictionary<string, HashSet<string>> mlSessionLinksInItem = MLHelper.GetCurrentMLSession().LinksInItem;
                    foreach (var comp in previousMLPage.Components)
                    {
                        if (comp.Iid == pageId)
                        {
                            comp.ClickCount += 1;
                            mlLinkFlag = 1;
                        }
                        else if (mlSessionLinksInItem.ContainsKey(comp.Iid) && mlSessionLinksInItem[comp.Iid].Contains(pageId))
                        {
                            comp.ClickCount += 1;
                            mlLinkFlag = 1;
                        }
                    }
                }

                int directEV = 0;
                int duration = page.Duration;
                Sitecore.Analytics.Model.PageEventsCollection pageEventsColl = page.PageEvents;

                List<EvtComponent> evtComponents = new List<EvtComponent>();

                foreach (var pageEvt in pageEventsColl)
                {
                    // Each goal reduces the remaining value. The AI-clicked goal, matched by name
                    // or definition id, credits the previous page's components whose Iid equals
                    // the event Data. All other goals add to this page's directEV.
                    if (pageEvt.IsGoal)
                    {
                        remainingInteractionEV -= pageEvt.Value;

                        if (pageEvt.Name == Constants.SitecoreAIClickedGoalName || pageEvt.PageEventDefinitionId == Constants.SitecoreAIClickedGoalId)
                        {
                            //Increment to Components under previous page that have same ML Component Id as current item
                            if (previousMLPage != null)
                            {
                                foreach (var comp in previousMLPage.Components)
                                {
                                    if (comp.Iid == pageEvt.Data)
                                    {
                                        comp.ClickCount += 1;
                                        mlLinkFlag = 1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            directEV += pageEvt.Value;
                        }
                    }

                    // A view event with custom values marks the page as an ML page and records one
                    // EvtComponent. The casts and lookups throw when a key is missing or has
                    // another type, and Process then catches the exception.
                    if (pageEvt.Name == "MLComponentViewedEvent")
                    {
                        IDictionary<string, object> customValues = pageEvt.CustomValues;
                        if (customValues != null && customValues.Count != 0)
                        {
                            isMLPage = true;
                            MLActionType mlActionType = (MLActionType)customValues["ActionType"];
                            // Only MLActionType.Random maps to "RandomPick". Every other action
                            // type is labelled "Scored".
                            string type = (mlActionType == MLActionType.Random) ? "RandomPick" : "Scored";
                            string cPath = (string)customValues["CompId"];
                            string rPath = (string)customValues["RuleId"];
                            string itemId = (string)customValues["CompItemId"];
                            string ds = (string)customValues["DataSource"];

                            string pid = (string)customValues["MLPageId"];
                            string cid = (string)customValues["MLCompId"];
                            string rid = (string)customValues["MLRuleId"];

                            var model = (string)customValues["MLModelId"];
                            var version = (string)customValues["MLModelVersion"];

                            var mtid = (string)customValues["MLTestId"];
                            var cno = (string)customValues["MLCellNumber"];
                            // The page, component and rule ids form the key into the session's
                            // Variations and CTW maps. Variations must contain the key or the
                            // indexer throws, while a missing CTW entry becomes an empty string.
                            String key = new Sitecore.ML.Extension.ConfigMgmt.Component(pid, cid, rid).Key();
                            var variations = MLHelper.GetCurrentMLSession().Variations[key];

                            var ctws = "";
                            MLHelper.GetCurrentMLSession().CTW.TryGetValue(key, out ctws);
                            if (ctws == null)
                            {
                                ctws = "";
                            }

                            var ec = new EvtComponent
                            {
                                Cid = cid,
                                Rid = rid,
                                Iid = itemId,
                                Type = type,
                                Datasource = ds,
                                Ctw = ctws,
                                Model = model,
                                Version = version,
                                TestId = mtid,
                                CellNumber = cno,
                                ClickCount = 0,
                                Variations = variations
                            };

                            evtComponents.Add(ec);
                        }
                    }
                }

                if (isMLPage)
                {
                    // Reaching an ML page resets the step count. A repeat visit adds its EV,
                    // duration and one view, but keeps the components and TrEV from the first
                    // visit, so components seen on later visits are dropped.
                    mlLinkFlag = 0;
                    if (mlPages.ContainsKey(pageId))
                    {
                        Score.Model.MLPage mlpage = mlPages[pageId];
                        mlpage.TDirectEV = mlpage.TDirectEV + directEV;
                        mlpage.TDuration = mlpage.TDuration + duration;
                        mlpage.ViewCount = mlpage.ViewCount + 1;

                        previousMLPage = mlpage;
                    }
                    else
                    {
                        mlPageIds.Add(pageId);
                        Score.Model.MLPage mlpage = new Score.Model.MLPage
                        {
                            Pid = pageId,
                            TDirectEV = directEV,
                            TDuration = duration,
                            ViewCount = 1,
                            TrEV = remainingEV,
                            Components = evtComponents
                        };
                        mlPages[pageId] = mlpage;

                        previousMLPage = mlpage;
                    }

                    // The page name is looked up in the web database and stored in the session's
                    // item names, which are exported as ItemNames further down.
                    var itm = Sitecore.Data.Database.GetDatabase("web").GetItem(new Sitecore.Data.ID(pageId));
                    if (itm != null)
                    {
                        MLHelper.AddOrUpdateItemNames(pageId, itm.Name);
                    }
                }
                else
                {
                    // Trace: after ML page A the flag is 0. A non-ML page that is not a credited
                    // click raises it to 1 and A stays eligible. A credited click sets it to 1
                    // first, so the increment makes it 2 and A is dropped. A second plain non-ML
                    // page also reaches 2 and drops A.
                    mlLinkFlag++; // Not a ML page, we want to break after 2 consecutive ML link clicks
                    if (mlLinkFlag > 1)
                    {
                        previousMLPage = null;
                    }

                    if (webPages.ContainsKey(pageId))
                    {
                        WebPage wp = webPages[pageId];
                        wp.TDirectEV = wp.TDirectEV + directEV;
                        wp.TDuration = wp.TDuration + duration;
                        wp.ViewCount = wp.ViewCount + 1;
                    }
                    else
                    {
                        if (pageId != "00000000-0000-0000-0000-000000000000")
                        {
                            webPageIds.Add(pageId);
                            WebPage wp = new WebPage
                            {
                                Pid = pageId,
                                TDirectEV = directEV,
                                TDuration = duration,
                                ViewCount = 1,
                                TrEV = remainingEV
                            };
                            webPages[pageId] = wp;
                        }
                    }
                }


            }

            // The event is filled from the interaction and session here, even though it may be
            // discarded by the empty-pages check below.
            var contactBrief = MLHelper.GetContactBrief();

            string interactionId = MLHelper.TrimBraceNToLower(interaction.InteractionId.ToString());

            DateTime started = interaction.StartDateTime;
            DateTime ended = interaction.EndDateTime;
            // An end time that is not after the start time is replaced with the current UTC time,
            // so Ended is later than Started in these cases.
            if (ended <= started)
            {
                ended = DateTime.UtcNow;
            }

            // Falls back to the location reference's country when geo data has none.
            var country = interaction.GeoData.Country;
            if (string.IsNullOrEmpty(country))
            {
                country = interaction.LocationReference.Country;
            }


            InteractionEvent ie = new InteractionEvent
            {
                Id = interactionId,
                TenantId = MLHelper._tenantId,
                SiteName = interaction.SiteName == null ? "" : interaction.SiteName,
                ContactId = MLHelper.TrimBraceNToLower(contactBrief.XdbId.ToString()),
                DeviceProfileId = MLHelper.TrimBraceNToLower(interaction.DeviceId.ToString()),
                Country = country,
                Region = interaction.GeoData.Region,
                Language = interaction.Language == null ? "" : interaction.Language,
                OS = interaction.OperatingSystem.Name,
                Browser = interaction.BrowserInfo.BrowserMajorName,
                ChannelId = MLHelper.TrimBraceNToLower(interaction.ChannelId.ToString()),
                CampaignId = MLHelper.TrimBraceNToLower(interaction.CampaignId.ToString()),
                Referrer = interaction.ReferringSite,
                Device = MLHelper.TrimBraceNToLower(interaction.DeviceId.ToString()),
                Started = started,
                Ended = ended,
                TEV = interaction.Value,
                UserAgent = interaction.UserAgent,
                StartPageId = startPageId,
                EndPageId = endPageId,
                ContactIdentifierId = MLHelper.TrimBraceNToLower(Sitecore.Analytics.Tracker.Current.Session.Contact.ContactId.ToString()),
                KnownContact = contactBrief.KnownContact, 
                ContactFacetClassificationLevel = Sitecore.Analytics.Tracker.Current.Session.Contact.System.Classification.ToString()
            };

            // Nothing is sent when no page was recorded.
            if (mlPageIds.Count == 0 && webPageIds.Count == 0)
            {
                return;
            }

            // An interaction counts as bounced when exactly one distinct page was recorded and it
            // was viewed only once. A single page viewed twice is not a bounce.
            ie.Bounced = false;
            //Check if it is a bounced
            if (mlPageIds.Count == 1 && webPageIds.Count == 0)
            {
                string pid = mlPageIds[0];
                if (mlPages[pid].ViewCount == 1)
                {
                    ie.Bounced = true;
                }
            }
            else if (mlPageIds.Count == 0 && webPageIds.Count == 1)
            {
                string pid = webPageIds[0];
                if (webPages[pid].ViewCount == 1)
                {
                    ie.Bounced = true;
                }
            }

            foreach (string mlpid in mlPageIds)
            {
                ie.MLPages.Add(mlPages[mlpid]);
            }

            // An empty _topPageIdSet exports every web page. Otherwise only web pages in the set
            // are exported, while ML pages are always exported in full.
            foreach (string wpid in webPageIds)
            {
                if (MLHelper._topPageIdSet.Count == 0)
                {
                    ie.WebPages.Add(webPages[wpid]);
                }
                else if (MLHelper._topPageIdSet.Contains(wpid))
                {
                    ie.WebPages.Add(webPages[wpid]);
                }
            }

            Dictionary<string, string> itmNames = MLHelper.GetCurrentMLSession().ItemNames;
            foreach (var k in itmNames.Keys)
            {
                ie.ItemNames.Add(new ItemName { Id = k, Name = itmNames[k] });
            }

            // Only session custom data whose key starts with "ML_" is copied into CustomFields.
            var customData = Sitecore.Analytics.Tracker.Current.Session.CustomData;
            foreach (string k in customData.Keys)
            {
                if (k.StartsWith("ML_"))
                {
                    ie.CustomFields.Add(new CustomField { Name = k, Value = customData[k] });
                }
            }

            // The ML page whose id equals the last page of the interaction is marked Exited, and
            // all others are marked not exited.
            foreach (Score.Model.MLPage mlp in ie.MLPages)
            {
                if (mlp.Pid == endPageId)
                {
                    mlp.Exited = true;
                }
                else
                {
                    mlp.Exited = false;
                }
            }


            // Blocks until the send completes, and any failure surfaces in Process. The third
            // argument is the first two characters of the normalised interaction id.
            DataStreamWriter.SendAsync(interactionId, ie, interactionId.Substring(0, 2)).GetAwaiter().GetResult();

        }
    }
}
