/*
 * Chooses which child item of a rendering's datasource a visitor sees, either from scores fetched
 * from a remote scoring service or by a random pick, and records the choice as page events,
 * telemetry and variation reports. ApplyRule is the entry point: it builds a component key,
 * resolves the datasource's variations, reads the visitor's test cell, and for scored cells goes
 * through GetScoredItem, CheckLoadCacheScore, LoadAllScores and PostApiRequest, falling back to
 * GetRandomItemAndCache. Per-visitor state (test cells, scores, random picks, load status, contact
 * brief) lives in an MLSession kept in the tracker session's custom data. Configuration sits in
 * static fields that UpdateConfigSetting refreshes whenever settings change. Score and dashboard
 * requests try the main URL first and then the failover URL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sitecore.Analytics;
using Sitecore.Analytics.Data;
using Sitecore.Analytics.Model;
using Sitecore.Analytics.Tracking;
using Sitecore.Caching;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.Collection.Model;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Event.Model;
using Sitecore.ML.Extension.Rule.Conditions;
using Sitecore.ML.Extension.RestApi;
using Sitecore.ML.Extension.RestApi.Ex;
using Sitecore.ML.Extension.Score.Model;
using Sitecore.ML.Extension.Telemetry;
using Sitecore.ML.Extension.XConnect;
using Sitecore.Rules.ConditionalRenderings;
using Sitecore.Rules.Conditions;
using Sitecore.XConnect;
using Sitecore.XConnect.Client;
using Sitecore.XConnect.Client.Configuration;
using Sitecore.XConnect.Collection.Model;
using Sitecore.XConnect.Collection.Model.Cache;
using Sitecore.Xdb.Common.Web;
using Sitecore.Xdb.Common.Web.Synchronous;
using ContactIdentifier = Sitecore.XConnect.ContactIdentifier;
using Contact = Sitecore.XConnect.Contact;
using Sitecore.ML.Extension.Streaming;

namespace Sitecore.ML.Extension.Rule.Actions
{
    /// <summary>
    /// Every member is static, so the configuration fields, the HttpClient and the variation cache
    /// are shared by all requests in the process. Only MLSession data is per visitor.
    /// </summary>
    public class MLHelper
    {
        /// <summary>
        /// Tenant id sent as the TenantId header, in every score request body and in every
        /// telemetry event.
        /// </summary>
        public static string _tenantId = "";
        private static string _serviceUrl = "";
        private static string _failoverServiceUrl = "";
        private static string _dashboardUrl = "";
        private static string _failoverDashboardUrl = "";
        private static string _jwtToken = "";
        private static string _failoverJwtToken = "";
        /// <summary>
        /// Start value compared in UpdateConfigSetting to decide whether the HttpClient must be
        /// rebuilt. The first call builds a client anyway because _scoreClient is still null.
        /// </summary>
        private static int _requestTimeout = 2;
        private static int _retryMaxCount = 20;
        private static int _retryWaitIntervalInSeconds = 60;
        private static int _failedReloadIntervalInMinutes = 30;
        private static int _successReloadIntervalInMinutes = 30;
        /// <summary>
        /// One client shared by score, dashboard and component-variation calls. It is replaced only
        /// when the configured timeout changes.
        /// </summary>
        private static HttpClient _scoreClient = null;
        public static bool _aiLiteVersion = false;
        public static int _numberInteractionToAlert = 200;
        /// <summary>
        /// Trimmed, lower-cased page ids from a comma-separated setting. Each reload assigns a new
        /// set instead of changing the old one.
        /// </summary>
        public static HashSet<string> _topPageIdSet = new HashSet<string>();
        /// <summary>
        /// Variations resolved for each component key, shared across all visitors. Whether a
        /// visitor has resolved a key is tracked separately in MLSession.ResolvedMLVariation, so
        /// each new session reads the datasource children again and overwrites this entry.
        /// </summary>
        private static ConcurrentDictionary<string, MLDatasourceInfo> _mlDatasourceInfo = new ConcurrentDictionary<string, MLDatasourceInfo>();

        /// <summary>
        /// Loads the settings once when the class is first used, then subscribes so every later
        /// configuration change runs UpdateConfigSetting again.
        /// </summary>
        static MLHelper()
        {
            UpdateConfigSetting();
            SettingLoader.SubscribeConfigChange(UpdateConfigSetting);
        }
        /// <summary>
        /// Reads every setting, builds the endpoint URLs by appending fixed API paths to the base
        /// URLs, and clamps each numeric setting to a range with a fallback value. For example, a
        /// timeout of 0 or 90 becomes 2 seconds, and a retry count of 1 becomes 20.
        /// </summary>
        public static void UpdateConfigSetting()
        {
            Log.Info("MLHelper: UpdateConfigSetting", "MLHelper");

            _tenantId = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTenantId);
            _aiLiteVersion = MLConfigSetting._MLConfigSetting.GetBoolSetting(MLConfigSetting.KeyAILiteVersion);
            _serviceUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl) + "/api/getScore";
            _dashboardUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl) + "/api/getDashboardData";
            // When the failover base URL is empty, both failover URLs stay empty. PostApiRequest
            // and ReadDashboardData read that as "no failover" and rethrow as soon as the main
            // call fails.
            string failoverBaseUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrlFailover);
            if (string.IsNullOrEmpty(failoverBaseUrl))
            {
                _failoverServiceUrl = "";
                _failoverDashboardUrl = "";
            }
            else
            {
                _failoverServiceUrl = failoverBaseUrl + "/api/getScore";
                _failoverDashboardUrl = failoverBaseUrl + "/api/getDashboardData";
            }
            _jwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceToken);
            _failoverJwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceTokenFailover);
            // When a failover URL exists but has no token of its own, the failover calls reuse the
            // main token.
            if (string.IsNullOrEmpty(_failoverJwtToken) && !string.IsNullOrEmpty(_failoverServiceUrl))
            {
                _failoverJwtToken = _jwtToken;
            }
            int requestTimeout = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPITimeoutSec);
            // Allowed timeout range is 1 to 60 seconds. Any value outside it falls back to 2.
            if (requestTimeout < 1 || requestTimeout > 60)
            {
                requestTimeout = 2;
            }
            // HttpClient.Timeout cannot be changed once the client has sent a request. A changed
            // timeout therefore needs a new client instead of an edit to the old one.
            bool resetScoreClient = (requestTimeout != _requestTimeout);
            _requestTimeout = requestTimeout;
            if (_scoreClient == null || resetScoreClient)
            {
                _scoreClient = new HttpClient { Timeout = TimeSpan.FromSeconds(_requestTimeout) };
            }

            int apiRetryMaxCount = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPIRetryMaxCount);
            // Allowed retry range is 2 to 100. UpdateLoadStatus uses this count to decide when
            // repeated failures move from the short retry wait to the long failed-reload interval.
            if (apiRetryMaxCount < 2 || apiRetryMaxCount > 100)
            {
                apiRetryMaxCount = 20;
            }
            _retryMaxCount = apiRetryMaxCount;
            _retryWaitIntervalInSeconds = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPIRetryWaitIntervalSec);
            // Wait between failed retries must be 2 to 1000 seconds, otherwise 60.
            if (_retryWaitIntervalInSeconds < 2 || _retryWaitIntervalInSeconds > 1000)
            {
                _retryWaitIntervalInSeconds = 60;
            }
            _failedReloadIntervalInMinutes = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPIFailedReloadIntervalMin);
            // Both reload intervals are in minutes and must be 2 to 1440 (one day). Values outside
            // that range become 30.
            if (_failedReloadIntervalInMinutes < 2 || _failedReloadIntervalInMinutes > 1440)
            {
                _failedReloadIntervalInMinutes = 30;
            }
            _successReloadIntervalInMinutes = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPISuccessReloadIntervalMin);
            if (_successReloadIntervalInMinutes < 2 || _successReloadIntervalInMinutes > 1440)
            {
                _successReloadIntervalInMinutes = 30;
            }
            int numberInteractions = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyNumberInteractionToAlert);
            // Threshold must be 2 to 10000, otherwise 200.
            if (numberInteractions < 2 || numberInteractions > 10000)
            {
                numberInteractions = 200;
            }
            _numberInteractionToAlert = numberInteractions;
            // Each entry is trimmed and lower-cased but keeps its braces, so " {AB},cd " gives
            // "{ab}" and "cd". An empty entry, as in "a,,b", adds an empty string to the set.
            string topPageIds = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTopPageIdList);
            HashSet<string> topPageIdSet = new HashSet<string>();
            if (!string.IsNullOrEmpty(topPageIds))
            {
                string[] itemIdList = topPageIds.Split(',');
                foreach (string itemId in itemIdList)
                {
                    topPageIdSet.Add(itemId.Trim().ToLowerInvariant());
                }
            }
            // The set is assigned only after it is fully built, so readers see either the old set
            // or the complete new one.
            _topPageIdSet = topPageIdSet;
        }

        /// <summary>
        /// Maps the tracker's contact id to the xConnect contact id and caches the result in
        /// MLCache for one hour under "C" plus the 32-digit id. When xConnect has no such contact,
        /// the tracker id itself is returned and nothing is cached, so the lookup runs again on the
        /// next call.
        /// </summary>
        public static Guid GetXdbContactId(Sitecore.Analytics.Tracking.Contact contact)
        {
            Guid contactId = contact.ContactId;
            string cacheKey = "C" + contactId.ToString("N");
            var cachedContactId = Constants.MLCache.GetValue(cacheKey);
            if(cachedContactId != null)
            {
                return (Guid)cachedContactId;
            }

            // The second argument is false, so a missing configuration entry returns null instead
            // of throwing, and the default factory is used.
            IXdbContextFactory xdbContextFactory = (IXdbContextFactory)Factory.CreateObject("xconnect/factory", false);
            if (xdbContextFactory == null)
                xdbContextFactory = new DefaultXdbContextFactory();

            var xdbContext = xdbContextFactory.Create();
            var identifier = new IdentifiedContactReference("xDB.Tracker", contactId.ToString("N"));

            // Runs the async xConnect lookup synchronously. The context is disposed right after,
            // before the result is examined.
            var xdbContact = SynchronousExtensions.SuspendContextLock<Contact>(() => xdbContext.GetContactAsync(identifier, new ContactExpandOptions()));
            xdbContext.Dispose();

            if (xdbContact != null && xdbContact.Id.HasValue)
            {
                contactId = xdbContact.Id.Value;
                Constants.MLCache.Add(cacheKey, contactId, new TimeSpan(1, 0, 0));
            }
            else
            {
                Log.Warn($"Unable to find contact in xDB for {contactId}", "MLHelper");
            }
            return contactId;
        }
        /// <summary>
        /// Any exception from the xConnect lookup becomes a warning telemetry event and a brief
        /// that carries the tracker's own contact id, with no facet and KnownContact unset. This
        /// fallback brief is not stored in MLSession, so the next GetContactBrief call tries
        /// xConnect again.
        /// </summary>
        private static ContactBrief GetContactByTrackerId()
        {
            try
            {
                return GetContactByTrackerIdCallingSitecore();
            }
            catch (Exception)
            {
                //The contact doesn't exist in db. Return the same contact.
                Guid contactId = Tracker.Current.Session.Contact.ContactId;
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "Plugin",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Message = "Unable to add contact to XDB tracking",
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = contactId.ToString().ToLowerInvariant(),
                        Severity = "Warn",
                        UniqueCode = "SC_PLG_0008"
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                return new ContactBrief() { XdbId = contactId, LastModified = DateTime.UtcNow };
            }
        }

        /// <summary>
        /// Loads the contact with only the MLInformation facet expanded and marks it known if any
        /// identifier is of Known type. The result is stored in MLSession.ContactBrief, so later
        /// GetContactBrief calls in the session skip xConnect. When the contact is not found, XdbId
        /// is Guid.Empty and LastModified is the current time.
        /// </summary>
        private static ContactBrief GetContactByTrackerIdCallingSitecore()
        {
            // Kept as the string "true" or "false" because ContactBrief.KnownContact is a string.
            var known = "false";
            using (XConnectClient client = SitecoreXConnectClientConfiguration.GetClient("xconnect/clientconfig"))
            {
                var identifier = new IdentifiedContactReference("xDB.Tracker", Tracker.Current.Session.Contact.ContactId.ToString("N"));
                Contact contact = client.Get<Contact>(identifier, new ContactExpandOptions(new[] { MLInformation.DefaultFacetKey }));
                MLInformation mlInformation = null;
                // Stays null because the request expands only the MLInformation facet.
                InteractionsCache interactionsCache = null;
                if (contact != null && contact.Facets != null
                        && contact.Facets.ContainsKey(MLInformation.DefaultFacetKey))
                {
                    mlInformation = (MLInformation)contact.Facets[MLInformation.DefaultFacetKey];
                }

                if(contact != null)
                {
                    foreach(var identifierValue in contact.Identifiers)
                    {
                        if(identifierValue.IdentifierType == Sitecore.XConnect.ContactIdentifierType.Known)
                        {
                            known = "true";
                        }
                    }
                }
                Guid contactId = Guid.Empty;
                if (contact != null)
                    contactId = contact.Id ?? contactId;
                ContactBrief brief = new ContactBrief() { XdbId = contactId }; //for conversion BtoF
                brief.LastModified = contact != null ? (contact.LastModified ?? DateTime.UtcNow) : DateTime.UtcNow;
                brief.MLFacet = mlInformation;
                brief.InteractionsCache = interactionsCache;
                brief.KnownContact = known;
                var mlSession = GetCurrentMLSession();
                mlSession.ContactBrief = brief;
                return brief;
            }
        }

        /// <summary>
        /// Makes sure xConnect holds an anonymous contact under the tracker identifier, creating
        /// and submitting it if absent, then saves the in-memory tracker contact as well. Any
        /// exception is swallowed. The return value is the xConnect id if one was read before the
        /// failure, otherwise the tracker id.
        /// </summary>
        public static Guid SaveNewXdbContact()
        {
            Guid contactId = Tracker.Current.Session.Contact.ContactId;
            Guid contactIdNew = contactId; //for conversion BtoF
            try
            {
                using (var client = SitecoreXConnectClientConfiguration.GetClient("xconnect/clientconfig"))
                {
                    var identifier = new IdentifiedContactReference("xDB.Tracker", contactId.ToString("N"));
                    var contact = client.Get<Contact>(identifier, new ContactExpandOptions());
                    if (contact == null)
                    {
                        var identifiers = new ContactIdentifier[] { new ContactIdentifier("xDB.Tracker", contactId.ToString("N"), Sitecore.XConnect.ContactIdentifierType.Anonymous) };
                        client.AddContact(new Contact(identifiers));
                        client.Submit();
                        // Read back after Submit so the returned id is the one xConnect stored.
                        contact = client.Get<Contact>(identifier, new ContactExpandOptions());
                    }
                    if (contact != null)
                        contactIdNew = contact.Id ?? contactId;
                }

                //Make sure the current contact in memory is also saved to DB
                ContactManager contactManager = Factory.CreateObject("tracking/contactManager", true) as ContactManager;
                if (contactManager != null)
                {
                    Tracker.Current.Contact.ContactSaveMode = ContactSaveMode.AlwaysSave;
                    contactManager.SaveContactToCollectionDb(Tracker.Current.Contact);
                }
                // Runs even when the contact manager is null, so the tracker no longer treats this
                // contact as new.
                Tracker.Current.Contact.IsNew = false;
            }
            catch (Exception)
            {
                //contact doesn't exist in db nor xDB
            }
            return contactIdNew;
        }

        /// <summary>
        /// Compares the tracker's contact id (hyphenated text) with the id recorded in MLSession.
        /// The first call only records it. A mismatch means the session now belongs to another
        /// contact, so that contact's test cells, scores, random picks, load status and brief are
        /// cleared. ResolvedMLVariation, CTW and the AI-lite name and link maps are kept.
        /// </summary>
        public static void ValidateContactMerge()
        {
            string contactId = Tracker.Current.Session.Contact.ContactId.ToString();
            MLSession mLSession = GetCurrentMLSession();
            if (string.IsNullOrEmpty(mLSession.ContactId))
            {
                mLSession.ContactId = contactId;
            }
            else if (contactId != mLSession.ContactId)
            {
                //merged to another contact
                mLSession.TestCellMap = new Dictionary<string, TestCell>();
                mLSession.Score = new Dictionary<string, ItemScore>();
                mLSession.Random = new Dictionary<string, ItemScore>();
                mLSession.LoadStatus = new Dictionary<int, ScoreLoadStatus>();
                mLSession.ContactBrief = null;
                mLSession.ContactId = contactId;
            }
        }

        /// <summary>
        /// Builds the component identity from the current page item id, the rendering's unique id
        /// and the rule that owns the action. Ids lose their braces and are lower-cased. The rule
        /// id is empty when no rule holds the action.
        /// </summary>
        private static ConfigMgmt.Component GetComponentByActionUniqueId(ConditionalRenderingsRuleContext conditionalRenderingsRuleContext, string actionUniqueId, string datasource)
        {
            var pageId = TrimBraceNToLower(Tracker.Current.CurrentPage.Item.Id.ToString());
            var componentId = TrimBraceNToLower(conditionalRenderingsRuleContext.Reference.UniqueId);
            var ruleId = FindRuleIdInRuleContextByActionUid(conditionalRenderingsRuleContext, actionUniqueId);
            return new ConfigMgmt.Component(pageId, componentId, ruleId, datasource);
        }

        /// <summary>
        /// Returns the item id the rendering should use as its datasource. For example, a visitor
        /// in test 3 cell 2 gets a scored item when one is found. A visitor in cell 1, with no test
        /// cell or with no usable score gets the session's random pick. The original datasource is
        /// returned only when the datasource has no variations. Each outcome that returns a
        /// variation registers one page event through TrackMLAction.
        /// </summary>
        public static string ApplyRule(ConditionalRenderingsRuleContext conditionalRenderingsRuleContext, string datasource, string actionUniqueId)
        {
            DateTime startedUtc = DateTime.UtcNow;
            var renderingComponent = GetComponentByActionUniqueId(conditionalRenderingsRuleContext, actionUniqueId, datasource);
            // The mapped component is used only when its datasource matches this rendering's
            // datasource. Otherwise the rendering's own identity is the key.
            var componentItem = MLComponentSetting.GetMappedComponent(renderingComponent);
            if (componentItem == null || datasource != componentItem.Datasource)
            {
                componentItem = renderingComponent;
            }
            var componentKey = componentItem.Key();

            MLDatasourceInfo mlDatasourceInfo = null;
            // Variations are resolved once per component per session. Later calls read the shared
            // dictionary, which ResolveMLVariation fills before it marks the key as resolved.
            if (!IsMLVariationResolved(componentKey))
            {
                mlDatasourceInfo = ResolveMLVariation(conditionalRenderingsRuleContext, componentKey, datasource);
            }
            else
            {
                mlDatasourceInfo = _mlDatasourceInfo[componentKey];
            }

            // Test cells are stored elsewhere through AddOrUpdateCurrentTestCell. Null means the
            // component takes part in no test for this visitor.
            TestCell testCell = GetCurrentTestCell(componentKey);
            // Only a test id of 1 or more with a cell other than 1 asks for a score. Cell 1 falls
            // through to the random pick below.
            if(testCell != null && testCell.TestId >= 1  && testCell.CellNumber != 1)
            {
                //ML Score Enabled

                //Get a Scored item
                ItemScore itemScore = GetScoredItem(conditionalRenderingsRuleContext, componentItem, mlDatasourceInfo, testCell);
                // A null score, meaning no score, no default, or an item that is not a known
                // variation, drops to the random path.
                if (itemScore != null)
                {
                    //Track the Event
                    TrackMLAction(new MLEventContentToTrack()
                    {
                        MLTestId = testCell.TestId.ToString(),
                        MLCellNumber = testCell.CellNumber.ToString(),
                        ItemId = itemScore.ItemId,
                        ItemPath = itemScore.ItemPath,
                        ActionType = MLActionType.Scored,
                        OrgDatasource = datasource,
                        StartedUtc = startedUtc,
                        MLModelId = itemScore.ModelId,
                        MLModelVersion = itemScore.ModelVersion,
                        ApiCalled = itemScore.ApiCalled,
                        ApiDurationMS = itemScore.ApiDurationMS,
                        Language = itemScore.Language,
                        Version = itemScore.Version
                    }, componentItem, renderingComponent, conditionalRenderingsRuleContext.Reference.Placeholder);
                    return itemScore.ItemId;
                }
            }
            //ML score disabled or couldn't get item id or component does not participate in a test
            ItemScore randomItemScore = GetRandomItemAndCache(componentItem, mlDatasourceInfo);
            if (randomItemScore == null)
            {
                return datasource; //Fail to process rule and just return
            }
            if(testCell == null)
            {
                // Components outside a test are reported as test 0, cell 0.
                testCell = new TestCell() { TestId = 0, CellNumber = 0 }; //Apply to non-test components
            }
            // Random picks are tracked without model or API details, so those custom values are
            // empty for this action type.
            TrackMLAction(new MLEventContentToTrack()
            {
                MLTestId = testCell.TestId.ToString(),
                MLCellNumber = testCell.CellNumber.ToString(),
                ItemId = randomItemScore.ItemId,
                ItemPath = randomItemScore.ItemPath,
                ActionType = MLActionType.Random,
                OrgDatasource = datasource,
                StartedUtc = startedUtc,
                Language = randomItemScore.Language,
                Version = randomItemScore.Version
            }, componentItem, renderingComponent, conditionalRenderingsRuleContext.Reference.Placeholder);
            return randomItemScore.ItemId;
        }

        /// <summary>
        /// Treats each child of the datasource item as a variation. When a child is a
        /// single-Droplink wrapper, the linked item becomes the variation and both ids map to it,
        /// so ValidateScoredItem accepts either id. For example, child A linking to B gives
        /// MLItemMap {A→B, B→B} and MLVariations [B]. A missing datasource item gives empty lists.
        /// </summary>
        private static MLDatasourceInfo ResolveMLVariation(ConditionalRenderingsRuleContext conditionalRenderingsRuleContext, string componentKey, string datasource)
        {
            Item datasourceItem = conditionalRenderingsRuleContext.Reference.Database.GetItem(datasource);
            Item[] variations = datasourceItem == null ? new Item[0] : datasourceItem.Children.ToArray();
            MLDatasourceInfo mlDatasourceInfo = new MLDatasourceInfo(datasourceItem);

            foreach (var originalItem in variations)
            {
                mlDatasourceInfo.OriginalVariations.Add(originalItem.ID);
                Item droplinkedItem = FindDroplinkedItem(conditionalRenderingsRuleContext, originalItem);
                if (droplinkedItem != null)
                {
                    mlDatasourceInfo.MLItemMap.Add(originalItem.ID, droplinkedItem);
                    mlDatasourceInfo.MLItemMap.Add(droplinkedItem.ID, droplinkedItem);
                    mlDatasourceInfo.MLVariations.Add(droplinkedItem.ID);
                }
                else
                {
                    mlDatasourceInfo.MLItemMap.Add(originalItem.ID, originalItem);
                    mlDatasourceInfo.MLVariations.Add(originalItem.ID);
                }
            }
            // Overwrites the shared entry for every visitor, then marks the key resolved only for
            // the current session.
            _mlDatasourceInfo[componentKey] = mlDatasourceInfo;
            GetCurrentMLSession().ResolvedMLVariation[componentKey] = true;
            return mlDatasourceInfo;
        }
        /// <summary>
        /// Returns the session's cached pick when one exists. Otherwise it picks uniformly among
        /// MLVariations, caches the pick, and reports it with the full variation list. The report
        /// goes to session data in AI-lite mode and to DataStreamWriter otherwise, so it happens
        /// once per component while the pick stays cached. Returns null when there are no
        /// variations.
        /// </summary>
        public static ItemScore GetRandomItemAndCache(ConfigMgmt.Component component, MLDatasourceInfo mlDatasourceInfo)
        {
            var componentKey = component.Key();
            ItemScore itemScore = GetCurrentRandomPick(componentKey);
            if (itemScore != null)
            {
                return itemScore;
            }

            Item randomItem = GetRandomItem(component, mlDatasourceInfo);
            if(randomItem == null)
            {
                return null;
            }
            // Item ids keep the ID class's braced text form, while the reported ids below are
            // trimmed and lower-cased.
            itemScore = new ItemScore(randomItem.ID.ToString(), randomItem.Paths.ContentPath, randomItem.Language.Name, randomItem.Version.Number);
            AddOrUpdateCurrentRandomPick(componentKey, itemScore);
            List<string> variationsList = mlDatasourceInfo.MLVariations.Select(x => TrimBraceNToLower(x.ToString())).ToList();
            var componentVariation = new Score.Model.ComponentVariation()
            {
                Type = "RandomPick",
                TenantId = _tenantId,
                PageId = component.PageId,
                ComponentId = component.ComponentId,
                RuleId = component.RuleId,
                DataSource = TrimBraceNToLower(component.Datasource),
                Selected = TrimBraceNToLower(itemScore.ItemId),
                Timestamp = DateTime.UtcNow,
                Variations = variationsList
            };
            if (_aiLiteVersion)
            {
                RecordSessionDataForAILite(componentKey, mlDatasourceInfo, itemScore, variationsList);
            }
            else
            {
                // The send is started but not awaited, so the method returns without waiting for
                // it or seeing its outcome.
                DataStreamWriter.SendAsync(componentVariation.Id, componentVariation, component.PageId).GetAwaiter();
            }
            return itemScore;
        }

        /// <summary>
        /// Stores, for AI-lite mode, the component's variation list, the names of every mapped item
        /// and of the datasource item, and the ids that the selected item's link fields point to.
        /// Each store keeps the first value written for a key, so repeated calls do not change
        /// earlier entries.
        /// </summary>
        private static void RecordSessionDataForAILite(string componentKey, MLDatasourceInfo mlDatasourceInfo, ItemScore selectedItem, List<string> variations)
        {
            AddOrUpdateVariations(componentKey, variations);
            foreach (var i in mlDatasourceInfo.MLItemMap.Keys)
            {
                AddOrUpdateItemNames(TrimBraceNToLower(i.ToString()), mlDatasourceInfo.MLItemMap[i].Name);
                // Written on every loop pass, but AddOrUpdateItemNames ignores repeats, so the
                // name is stored once. With an empty map the datasource name is not recorded.
                var datasourceItem = mlDatasourceInfo.DatasourceItem; //the dataInfo item
                AddOrUpdateItemNames(TrimBraceNToLower(datasourceItem.ID.ToString()), datasourceItem.Name);
            }
            var selectedItemId = new ID(selectedItem.ItemId);
            if (mlDatasourceInfo.MLItemMap.ContainsKey(selectedItemId))
            {
                HashSet<string> links = new HashSet<string>();
                // Reads raw field values from InnerData rather than through the Item field API.
                var itemFields = mlDatasourceInfo.MLItemMap[selectedItemId].InnerData.Fields;
                foreach (ID fieldId in itemFields.GetFieldIDs())
                {
                    var fieldValue = itemFields[fieldId];
                    // Only values starting with "<link" are scanned for an id attribute.
                    if (fieldValue.StartsWith("<link"))
                    {
                        //parse id
                        var indexOfId = fieldValue.IndexOf("id=\"");
                        // The id must appear after the 5-character "<link" prefix.
                        if(indexOfId > 5)
                        {
                            // Skips the quote and one character after it, and drops the character
                            // before the closing quote. For example, id="{1234}" yields 1234,
                            // which is then lower-cased.
                            var closeIndexOfId = fieldValue.IndexOf("\"", indexOfId + 6);
                            string uid = fieldValue.Substring(indexOfId + 5, closeIndexOfId - indexOfId - 6);
                            links.Add(TrimBraceNToLower(uid));
                        }
                    }
                }
                // Nothing is recorded for items with no link fields.
                if(links.Count > 0)
                {
                    AddOrUpdateLinksInItem(TrimBraceNToLower(selectedItem.ItemId), links);
                }
            }
        }

        /// <summary>
        /// Picks a uniform index into MLVariations and returns the mapped item, which for a wrapper
        /// child is the linked item. An empty list logs a warning and returns null.
        /// </summary>
        private static Item GetRandomItem(ConfigMgmt.Component component, MLDatasourceInfo mlDatasourceInfo)
        {
            var itemList = mlDatasourceInfo.MLVariations;
            if(itemList.Count > 0)
            {
                var rand = new Random();
                var randomIndex = rand.Next(itemList.Count);
                var randomId = itemList[randomIndex];
                return mlDatasourceInfo.MLItemMap[randomId];
            }
            Log.Warn($"Unable to find a random item in xDB in {component.Datasource}. Use itself.", "MLHelper");
            return null;
        }

        /// <summary>
        /// Treats the item as a wrapper only when its template declares at most one field of its
        /// own, that field is a Droplink, it has a value, and the linked item exists in the
        /// rendering's database. Inherited fields are not counted. Any other case returns null, and
        /// the item itself becomes the variation.
        /// </summary>
        private static Item FindDroplinkedItem(ConditionalRenderingsRuleContext ruleContext, Item originalItem)
        {
            TemplateItem template = originalItem.Template;
            if(template.OwnFields.Count() > 1)
            {
                return null;
            }
            TemplateFieldItem droplinkField = template.OwnFields.FirstOrDefault(r => r.Type == "Droplink");
            if (droplinkField is null)
            {
                return null;
            }
            ItemData innerData = originalItem.InnerData;
            if (innerData is null)
            {
                return null;
            }
            ID key = droplinkField.ID;
            string droplinkValue = innerData.Fields[key];
            if (string.IsNullOrEmpty(droplinkValue))
            {
                return null;
            }

            Item droplinkItem = ruleContext.Reference.Database.GetItem(new ID(droplinkValue));
            if(droplinkItem is null)
            {
                return null;
            }
            return droplinkItem;
        }

        /// <summary>
        /// Scores are loaded per test id, so all components in the same test share one load. A
        /// reload is due when this session has no status for the test or when NextReload has
        /// passed.
        /// </summary>
        private static bool ReloadScoreNeeded(int testId)
        {
            var loadStatus = GetCurrentLoadStatus(testId);
            if (loadStatus == null)
            {
                return true;
            }
            //If needed to load, try it every few minutes until success
            return loadStatus.NextReload <= DateTime.UtcNow;
        }

        /// <summary>
        /// Reports false when no load has been attempted for the test in this session.
        /// </summary>
        private static bool IsLoadSucceeded(int testId)
        {
            var loadStatus = GetCurrentLoadStatus(testId);
            if (loadStatus == null)
            {
                return false;
            }
            return loadStatus.Succeeded;
        }

        /// <summary>
        /// Sets the next reload time for a test. On success it uses the service's expiry if that is
        /// more than 5 minutes ahead, otherwise now plus the success interval. For example, an
        /// expiry 2 minutes out with the default 30 reloads in 30 minutes.
        /// </summary>
        private static void UpdateLoadStatus(int testId, bool success, DateTime expire, long apiDuration)
        {
            var loadStatus = GetCurrentLoadStatus(testId);
            if (loadStatus == null)
            {
                // A new status takes the outcome as Succeeded, so a failed first load follows the
                // retry branch below.
                loadStatus = new ScoreLoadStatus();
                loadStatus.Succeeded = success;
            }
            if (success)
            {
                loadStatus.Succeeded = success;
                loadStatus.RecentSuccess = DateTime.UtcNow;
                loadStatus.RetryCount = 0;
                if (expire > loadStatus.RecentSuccess.AddMinutes(5))
                {
                    loadStatus.NextReload = expire;
                }
                else
                {
                    loadStatus.NextReload = loadStatus.RecentSuccess.AddMinutes(_successReloadIntervalInMinutes);
                }
            }
            else if (loadStatus.Succeeded)
            {
                loadStatus.NextReload = DateTime.UtcNow.AddMinutes(_failedReloadIntervalInMinutes);
            }
            else
            {
                // Before any success, failures retry on the short wait until the count passes the
                // maximum. With the defaults, the first 20 failures retry after 60 seconds and
                // later ones wait 30 minutes. The count resets only on success.
                loadStatus.RetryCount = loadStatus.RetryCount + 1;
                if (loadStatus.RetryCount > _retryMaxCount)
                {
                    loadStatus.NextReload = DateTime.UtcNow.AddMinutes(_failedReloadIntervalInMinutes);
                }
                else
                {
                    loadStatus.NextReload = DateTime.UtcNow.AddSeconds(_retryWaitIntervalInSeconds);
                }
            }
            // GetScoredItem reads and clears this flag, so only the first scored render after a
            // load reports the API call and its duration.
            loadStatus.ApiCalled = true; //Set alway so any track event caused by "apply" will have this info with or without cache
            loadStatus.ApiDurationMS = apiDuration;
            AddOrUpdateCurrentLoadStatus(testId, loadStatus);
        }

        /// <summary>
        /// Returns the brief cached in MLSession when present, otherwise asks xConnect.
        /// </summary>
        public static ContactBrief GetContactBrief()
        {
            MLSession mLSession = MLHelper.GetCurrentMLSession();
            if (mLSession.ContactBrief != null)
            {
                return mLSession.ContactBrief;
            }
            return GetContactByTrackerId();
        }
        /// <summary>
        /// One service call returns scores for every component of the contact. Each entry whose
        /// component belongs to the requesting cell's test is cached per session under its
        /// component key, together with its CTW value. The entry matching the requesting component
        /// is returned. Null is returned when no entry matches or when the call fails.
        /// </summary>
        private static ItemScore LoadAllScores(ConditionalRenderingsRuleContext ruleContext, ConfigMgmt.Component componentItem, TestCell testCell)
        {
            ContactBrief contactDetails = MLHelper.GetContactBrief();
            DateTime utcNow = DateTime.UtcNow;
            ItemScore candidateScore = null;
            try
            {
                var scoresReceived = GetScoredItemsFromService(testCell);
                long apiDuration = (long)DateTime.UtcNow.Subtract(utcNow).TotalMilliseconds;
                string modelId = scoresReceived.ModelId;
                string modelVersion = scoresReceived.ModelVersion;
                DateTime expire = scoresReceived.Expired;
                foreach (PageData pageData in scoresReceived.ComponentData)
                {
                    string page = pageData.PageId;
                    string ctw = pageData.Ctw; //Possible null
                    //Check short form - extra form to support at service side
                    if (!string.IsNullOrEmpty(pageData.ComponentId))
                    {
                        string component = pageData.ComponentId;
                        string rule = pageData.RuleId;
                        string datasource = pageData.Datasource;

                        if (string.IsNullOrEmpty(rule))
                        {
                            rule = Constants.ComponentLevelDefaultRuleId;
                        }
                        var items = pageData.Items;
                        // When no datasource is given, the first item is taken as the datasource
                        // and removed from the response's list.
                        if (string.IsNullOrEmpty(datasource) && items.Any())
                        {
                            datasource = items[0];
                            items.RemoveAt(0);
                        }
                        ConfigMgmt.Component c = new ConfigMgmt.Component(page, component, rule);

                        // Only entries in the same test as the cell that triggered the load are
                        // cached. Entries for other tests are ignored.
                        ABTest reloadTest = MLComponentSetting.GetComponentTest(c.Key());
                        if (testCell.TestId == reloadTest.TestId)
                        {
                            // The scored datasource id becomes the ItemScore's item id. Path,
                            // language and version are filled later by ValidateScoredItem.
                            ItemScore itemScore = new ItemScore(datasource, modelId, modelVersion);
                            AddOrUpdateCurrentScore(c.Key(), itemScore, ctw);
                            // Plain string comparison with the component's PageId, ComponentId and
                            // RuleId, so the service must return ids in the same text form.
                            if (page == componentItem.PageId && component == componentItem.ComponentId && rule == componentItem.RuleId)
                            {
                                candidateScore = itemScore;
                            }
                        }
                    }
                    else
                    {
                        //Handle regular form
                        foreach (ComponentData componentData in pageData.Components)
                        {
                            string component = componentData.ComponentId;
                            string datasource = componentData.Datasource;
                            ctw = pageData.Ctw;
                            string rule = componentData.RuleId;
                            var items = componentData.Items;
                            if (string.IsNullOrEmpty(datasource) && items.Any())
                            {
                                datasource = items[0];
                                items.RemoveAt(0);
                            }
                            if (string.IsNullOrEmpty(rule))
                            {
                                rule = Constants.ComponentLevelDefaultRuleId;
                            }
                            ConfigMgmt.Component c = new ConfigMgmt.Component(page, component, rule);

                            ABTest reloadTest = MLComponentSetting.GetComponentTest(c.Key());
                            if (testCell.TestId == reloadTest.TestId)
                            {
                                ItemScore itemScore = new ItemScore(datasource, modelId, modelVersion);
                                AddOrUpdateCurrentScore(c.Key(), itemScore, ctw);
                                if (page == componentItem.PageId && component == componentItem.ComponentId && rule == componentItem.RuleId)
                                {
                                    candidateScore = itemScore;
                                }
                            }
                        }
                    }
                }
                // Recorded as a success even when no entry matched this component.
                // CheckLoadCacheScore then returns null rather than the configured default.
                UpdateLoadStatus(testCell.TestId, true, expire, apiDuration);
                return candidateScore;
            }
            catch (DataNotFoundException e)
            {
                long apiDuration = (long)DateTime.UtcNow.Subtract(utcNow).TotalMilliseconds;
                // No score for the contact counts as a success with an expiry of now. The next
                // reload therefore waits the success interval, 30 minutes by default.
                UpdateLoadStatus(testCell.TestId, true, DateTime.UtcNow, apiDuration); //Update status to not to call subsequent api
                Log.Warn($"There is no ML score for contact {contactDetails.XdbId}: {e.Message}", "MLHelper");
            }
            catch (Exception e)
            {
                long apiDuration = (long)DateTime.UtcNow.Subtract(utcNow).TotalMilliseconds;
                // Any other failure counts as failed and follows the retry schedule in
                // UpdateLoadStatus.
                UpdateLoadStatus(testCell.TestId, false, DateTime.UtcNow, apiDuration); //Update status to not to call subsequent api right away
                Log.Error("Unable to get ML scores for a contact: " + e.ToString(), "MLHelper");
            }
            return null;
        }

        /// <summary>
        /// Loads scores when a reload is due, otherwise reads the session cache. The configured
        /// default score is used only while no load for this test has succeeded in the session.
        /// After a successful load with no entry for the component, the result is null, so
        /// ApplyRule shows the random pick.
        /// </summary>
        public static ItemScore CheckLoadCacheScore(ConditionalRenderingsRuleContext ruleContext, ConfigMgmt.Component component, TestCell testCell)
        {
            var componentKey = component.Key();
            if (ReloadScoreNeeded(testCell.TestId))
            {
                ItemScore candidate = LoadAllScores(ruleContext, component, testCell); //Score cache will be filled
                if (candidate != null)
                {
                    return candidate;
                }
                else
                {
                    if (!IsLoadSucceeded(testCell.TestId))
                    {
                        //fallback to config file default score in case API fails
                        return GetDefaultScore(componentKey);
                    }
                    //No score found but no fallback since API has been succeeded
                }
            }
            else
            {
                ItemScore candidate = GetCurrentScore(componentKey); //Score cache is full and loaded
                if (candidate != null)
                {
                    return candidate;
                }
                else
                {
                    //No score found. As checked by reload check, already API have loaded wihtout an finding.
                    if (!IsLoadSucceeded(testCell.TestId))
                    {
                        //fallback to config file default score in case API fails
                        return GetDefaultScore(componentKey);
                    }
                    //No score found but no fallback since API has been succeeded
                }
            }
            return null;
        }

        /// <summary>
        /// Configured default item for the component, tagged "Default" as both model id and model
        /// version. Null when none is configured.
        /// </summary>
        private static ItemScore GetDefaultScore(string componentKey)
        {
            string defaultItemId = MLComponentSetting.GetDefaultScore(componentKey);
            if (string.IsNullOrEmpty(defaultItemId))
            {
                return null;
            }
            return new ItemScore(defaultItemId, "Default", "Default");
        }

        /// <summary>
        /// Accepts a candidate score only if its item is one of the resolved variations. It reports
        /// the scored variation once per cached score and returns a copy carrying the API-call
        /// details, so the cached score is not changed by them. Default scores are built fresh on
        /// each call, so their report repeats on every render.
        /// </summary>
        public static ItemScore GetScoredItem(ConditionalRenderingsRuleContext ruleContext, ConfigMgmt.Component component, MLDatasourceInfo mlDatasourceInfo, TestCell testCell)
        {
            ItemScore candidateScore = CheckLoadCacheScore(ruleContext, component, testCell);

            if (candidateScore == null)
            {
                return null;
            }

            if (!ValidateScoredItem(mlDatasourceInfo, candidateScore))
            {
                return null;
            }
            //Record variation event
            if (!candidateScore.EventDisposed)
            {
                // Set before sending, so later renders of the same cached score skip the report.
                candidateScore.EventDisposed = true;
                List<string> variationsList = mlDatasourceInfo.MLVariations.Select(x => TrimBraceNToLower(x.ToString())).ToList();
                var componentVariation = new Score.Model.ComponentVariation()
                {
                    Type = "Scored",
                    TenantId = _tenantId,
                    PageId = component.PageId,
                    ComponentId = component.ComponentId,
                    RuleId = component.RuleId,
                    DataSource = TrimBraceNToLower(component.Datasource),
                    Selected = TrimBraceNToLower(candidateScore.ItemId),
                    Timestamp = DateTime.UtcNow,
                    Variations = variationsList
                };
                if (_aiLiteVersion)
                {
                    RecordSessionDataForAILite(component.Key(), mlDatasourceInfo, candidateScore, variationsList);
                }
                else
                {
                    DataStreamWriter.SendAsync(componentVariation.Id, componentVariation, component.PageId).GetAwaiter();
                }
            }
            // Reads and clears the load's API flag, so the call and its duration are attached to
            // one tracked event only.
            var loadStatus = GetCurrentLoadStatus(testCell.TestId);
            bool apiCalled = false;
            long apiDuration = 0;
            if (loadStatus != null && loadStatus.ApiCalled)
            {
                apiCalled = true;
                apiDuration = loadStatus.ApiDurationMS;
                loadStatus.ApiCalled = false;
                loadStatus.ApiDurationMS = 0;
            }
            return new ItemScore(candidateScore.ItemId, candidateScore.ModelId, candidateScore.ModelVersion,
                candidateScore.ItemPath, candidateScore.Language, candidateScore.Version,
                apiCalled, apiDuration);
        }
        /// <summary>
        /// Parses the scored id and looks it up in MLItemMap, which holds both wrapper and linked
        /// ids. On a match it copies the mapped item's path, language and version into the passed
        /// score. For a wrapper id these describe the linked item.
        /// </summary>
        private static bool ValidateScoredItem(MLDatasourceInfo mlDatasourceInfo, ItemScore itemToValidate)
        {
            ID itemId = new ID(itemToValidate.ItemId);
            if (mlDatasourceInfo.MLItemMap.ContainsKey(itemId))
            {
                itemToValidate.ItemPath = mlDatasourceInfo.MLItemMap[itemId].Paths.ContentPath;
                itemToValidate.Language = mlDatasourceInfo.MLItemMap[itemId].Language.Name;
                itemToValidate.Version = mlDatasourceInfo.MLItemMap[itemId].Version.Number;
                return true;
            }
            return false;
        }

        private static ScoreResponse GetScoredItemsFromService(TestCell testCell)
        {
            var scoreRequest = MakeRequestBody(testCell);
            return PostApiRequest(scoreRequest);
        }

        /// <summary>
        /// Posts to the main scoring URL and, when that fails, to the failover URL.
        /// DataNotFoundException from the main service is rethrown without trying failover. Any
        /// other main failure is rethrown when no distinct failover exists; otherwise it is logged
        /// as a warning and the failover is tried. Every failover failure is rethrown with
        /// telemetry.
        /// </summary>
        public static ScoreResponse PostApiRequest(ScoreRequest scoreReq)
        {
            try
            {
                List<KeyValuePair<string, string>> reqHeader = MakeRequestHeader(_jwtToken);
                return new ScoreReader().PostStreamAsync<ScoreResponse>(_scoreClient, _serviceUrl, scoreReq, reqHeader).GetAwaiter().GetResult();
            }
            catch (DataNotFoundException)
            {
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "LoadMLScore",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = scoreReq.ContactId,
                        Severity = "Warn",
                        Message = "No score found from main service",
                        UniqueCode = "SC_PLG_0001"
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
            catch (RestApiException e)
            {
                // No distinct failover means an empty failover URL or one equal to the main URL.
                bool isMainService = string.IsNullOrEmpty(_failoverServiceUrl) || _serviceUrl == _failoverServiceUrl;
                string message = isMainService
                    ? $"Unable to get score from main service: HttpStatus {e.HttpStatusCode}: {e.ToString()}"
                    : $"Unable to get score from main service, to try failover service: HttpStatus {e.HttpStatusCode}: {e.Message}";
                string severity = isMainService ? "Error" : "Warn";
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "LoadMLScore",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = scoreReq.ContactId,
                        Severity = severity,
                        Message = message,
                        UniqueCode = "SC_PLG_0009",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                if (isMainService)
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                bool isMainService = string.IsNullOrEmpty(_failoverServiceUrl) || _serviceUrl == _failoverServiceUrl;
                string message = isMainService
                    ? $"Unable to get score from main service: " + e.Message 
                    : $"Unable to get score from main service, to try failover service: {e.ToString()}";
                string severity = isMainService ? "Error" : "Warn";
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "LoadMLScore",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = scoreReq.ContactId,
                        Severity = severity,
                        Message = message,
                        UniqueCode = "SC_PLG_0003",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                if (isMainService)
                {
                    throw;
                }
            }
            // Reached only after a main-service failure when a distinct failover URL is
            // configured.
            try
            {
                List<KeyValuePair<string, string>> reqHeader = MakeRequestHeader(_failoverJwtToken);
                return new ScoreReader().PostStreamAsync<ScoreResponse>(_scoreClient, _failoverServiceUrl, scoreReq, reqHeader).GetAwaiter().GetResult();
            }
            catch (DataNotFoundException)
            {
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "LoadMLScore",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = scoreReq.ContactId,
                        Severity = "Warn",
                        Message = "No score found from failover service",
                        UniqueCode = "SC_PLG_0004"
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
            catch (RestApiException e)
            {
                var message = $"Unable to get score from both main and failover service: HttpStatus {e.HttpStatusCode}: {e.ToString()}";
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "LoadMLScore",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = scoreReq.ContactId,
                        Severity = "Error",
                        Message = message,
                        UniqueCode = "SC_PLG_0005",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
            catch (Exception e)
            {
                var message = "Unable to get score from both main and failover service: " + e.ToString();
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "LoadMLScore",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        ContactId = scoreReq.ContactId,
                        Severity = "Error",
                        Message = message,
                        UniqueCode = "SC_PLG_0006",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
        }

        /// <summary>
        /// Builds the tenant header and a Bearer authorization header. An empty token still yields
        /// the "Bearer " prefix.
        /// </summary>
        private static List<KeyValuePair<string, string>> MakeRequestHeader(string jwtToken)
        {
            return new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("TenantId", _tenantId),
                new KeyValuePair<string, string>("Authorization", "Bearer " + jwtToken)
            };
        }

        /// <summary>
        /// Fills the request from the contact brief and the current tracker interaction. ContactId
        /// is the xConnect id in upper case without braces, while DeviceProfileId is the tracker
        /// contact id. ForTestData is set only when the setting is true.
        /// </summary>
        private static ScoreRequest MakeRequestBody(TestCell testCell)
        {
            ContactBrief contactDetails = GetContactBrief();

            var requestBody = new ScoreRequest()
            {
                TenantId = _tenantId,
                AiLite = _aiLiteVersion,
                ContactId = TrimBraceNToUpper(contactDetails.XdbId.ToString()),
                DeviceProfileId = TrimBraceNToUpper(Tracker.Current.Session.Contact.ContactId.ToString()),
                PageId = "", //dummy value not used
                CompId = "", //dummy value not used
                TestId = testCell.TestId.ToString(),
                CellNumber = testCell.CellNumber.ToString(),
                BrowserInfo = (BrowserInformation)Tracker.Current.Interaction.BrowserInfo,
                GeoData = Tracker.Current.Interaction.GeoData,
                IP = GetIpString(Tracker.Current.Interaction.Ip),
                Language = Tracker.Current.Interaction.Language,
                OS = Tracker.Current.Interaction.OperatingSystem,
                DeviceId = TrimBrace(Tracker.Current.Interaction.DeviceId.ToString()),
                Sitename = Tracker.Current.Interaction.SiteName,
                Referrer = Tracker.Current.Interaction.Referrer,
                ReferringSite = Tracker.Current.Interaction.ReferringSite,
                UserAgent = Tracker.Current.Interaction.UserAgent,
                LatestVisitsAttached = false,
                ChannelId = TrimBraceNToLower(Tracker.Current.Interaction.ChannelId.ToString()),
                CampaignId = TrimBraceNToLower(Tracker.Current.Interaction.CampaignId.ToString())
            };
            bool forTestDataSetting = MLConfigSetting._MLConfigSetting.GetBoolSetting(MLConfigSetting.KeyForTestData);
            if (forTestDataSetting)
            {
                requestBody.ForTestData = true;
            }
            return requestBody;
        }

        /// <summary>
        /// Four bytes become dotted IPv4 text and an empty array becomes an empty string. Other
        /// lengths go to IPAddress, which accepts 16-byte IPv6 addresses and throws
        /// ArgumentException for any other length.
        /// </summary>
        private static string GetIpString(byte[] ip)
        {
            if (ip.Length == 4)
            {
                return $"{ip[0]}.{ip[1]}.{ip[2]}.{ip[3]}";
            }

            if (ip.Length == 0)
            {
                return "";
            }
            return new IPAddress(ip).ToString();
        }

        /// <summary>
        /// Registers one page event on the current page with the chosen item and both component
        /// identities. orgComponent is the rendering's own identity and component is the mapped
        /// one, and the two differ only when a mapping applied. Nothing happens when the tracker is
        /// inactive, no current page exists or the event definition is missing. Telemetry is sent
        /// only for scored picks that came right after an API call.
        /// </summary>
        public static void TrackMLAction(MLEventContentToTrack contentToTrack, ConfigMgmt.Component component, ConfigMgmt.Component orgComponent, string placeholder)
        {
            if (Tracker.Current != null && Tracker.Current.IsActive && Tracker.Current.CurrentPage != null)
            {
                var pageEventDefinition = Tracker.MarketingDefinitions.PageEvents[MLComponentViewedEvent.EventDefinitionId];
                if (pageEventDefinition != null)
                {
                    DateTime now = DateTimeOffset.UtcNow.UtcDateTime;
                    // Duration runs from the start of ApplyRule to now, so it includes any score
                    // loading.
                    TimeSpan elapsedTime = now.Subtract(contentToTrack.StartedUtc);
                    long renderingDurationMs = (long)elapsedTime.TotalMilliseconds;
                    PageEventData data = new PageEventData(pageEventDefinition.Alias, pageEventDefinition.Id);
                    data.CustomValues.Add("ActionType", contentToTrack.ActionType);
                    data.CustomValues.Add("CompId", TrimBraceNToLower(orgComponent.ComponentId));
                    data.CustomValues.Add("RuleId", TrimBraceNToLower(orgComponent.RuleId));
                    data.CustomValues.Add("CompItemId", TrimBraceNToLower(contentToTrack.ItemId));
                    data.CustomValues.Add("CompItemPath", contentToTrack.ItemPath);
                    data.CustomValues.Add("PlaceHolder", placeholder);
                    data.CustomValues.Add("DataSource", TrimBraceNToLower(contentToTrack.OrgDatasource));
                    data.CustomValues.Add("DefaultDS", TrimBraceNToLower(component.Datasource));
                    data.CustomValues.Add("MLApiCalled", contentToTrack.ApiCalled ? "1" : "0");
                    data.CustomValues.Add("MLTestId", contentToTrack.MLTestId);
                    data.CustomValues.Add("MLCellNumber", contentToTrack.MLCellNumber);
                    data.CustomValues.Add("MLModelId", contentToTrack.MLModelId);
                    data.CustomValues.Add("MLModelVersion", contentToTrack.MLModelVersion);
                    data.CustomValues.Add("DurationMS", renderingDurationMs.ToString());
                    data.CustomValues.Add("MLPageId", TrimBraceNToLower(component.PageId));
                    data.CustomValues.Add("MLCompId", TrimBraceNToLower(component.ComponentId));
                    data.CustomValues.Add("MLRuleId", TrimBraceNToLower(component.RuleId));
                    data.CustomValues.Add("Language", contentToTrack.Language);
                    data.CustomValues.Add("Version", contentToTrack.Version);
                    Tracker.Current.CurrentPage.Register(data);

                    //Track telemetry event
                    if (contentToTrack.ActionType == MLActionType.Scored && contentToTrack.ApiCalled)
                    {
                        ContactBrief contactDetails = MLHelper.GetContactBrief();

                        TelemetryItem telemetry = new TelemetryItem()
                        {
                            EventName = "RenderScoredAction",
                            EventProperty = new EventProperty()
                            {
                                TenantId = _tenantId,
                                Timestamp = DateTime.UtcNow,
                                Host = Dns.GetHostName(),
                                ContactId = contactDetails.XdbId.ToString().ToLowerInvariant(),
                                Severity = "Info",
                                UniqueCode = "SC_PLG_0007",
                                CellNumber = contentToTrack.MLCellNumber
                            },
                            Metrics = new List<Metric>()
                            {
                                new Metric()
                                {
                                    Name = "DurationMS",
                                    Value = renderingDurationMs.ToString(),
                                    Type = "integer"
                                }, 
                                new Metric()
                                {
                                    Name = "ApiDurationMS",
                                    Value = contentToTrack.ApiDurationMS.ToString(),
                                    Type = "integer"
                                }
                            }
                        };
                        TelemetryQueue.Instance().QueueItem(telemetry);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the rule holding an action with the given unique id, compared case-insensitively
        /// with and without hyphens. Rules whose condition is an AndCondition return their own GUID
        /// in lower-case hyphenated form. Any other condition returns the component-level default
        /// rule id, and an unmatched id returns an empty string.
        /// </summary>
        public static string FindRuleIdInRuleContextByActionUid(ConditionalRenderingsRuleContext ruleContext, string uniqueId)
        {
            var allRules = ruleContext.Reference.Settings.Rules.Rules;
            string uniqueIdNoHyphen = TrimBraceNoHyphen(uniqueId);
            foreach (var rule in allRules)
            {
                foreach (var action in rule.Actions)
                {
                    if (action.UniqueId.Equals(uniqueIdNoHyphen, StringComparison.InvariantCultureIgnoreCase)
                        || action.UniqueId.Equals(uniqueId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (rule.Condition is Sitecore.Rules.Conditions.AndCondition<ConditionalRenderingsRuleContext>)
                            {
                                return rule.UniqueId.Guid.ToString();
                            }
                            return Constants.ComponentLevelDefaultRuleId;
                        }
                }
            }
            return "";
        }
        /// <summary>
        /// And conditions match on either direct operand, but nested operands are not searched. A
        /// matching MachineLearningCondition returns the component-level default rule id. Other
        /// condition types are skipped, and no match returns an empty string.
        /// </summary>
        public static string FindRuleIdInRuleContextByConditionUid(ConditionalRenderingsRuleContext ruleContext, string uniqueId)
        {
            var allRules = ruleContext.Reference.Settings.Rules.Rules;
            foreach (var rule in allRules)
            {
                var condition = rule.Condition;
                if (condition is Sitecore.Rules.Conditions.AndCondition<ConditionalRenderingsRuleContext>)
                {
                    if (condition is Sitecore.Rules.Conditions.AndCondition<ConditionalRenderingsRuleContext> andCondition)
                    {
                        if (uniqueId.Equals(andCondition.RightOperand.UniqueId, StringComparison.InvariantCultureIgnoreCase)
                            || uniqueId.Equals(andCondition.LeftOperand.UniqueId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return rule.UniqueId.Guid.ToString();
                        }
                    }
                }
                else if (condition is MachineLearningCondition<ConditionalRenderingsRuleContext>)
                {
                    if (condition.UniqueId.Equals(uniqueId, StringComparison.InvariantCultureIgnoreCase))
                        return Constants.ComponentLevelDefaultRuleId;
                }
            }
            return "";
        }

        /// <summary>
        /// Registers an information page event whose text is "TestOn:" plus the cell and
        /// ";TestAssigned:" plus the assignment, keyed by component. Any exception, for example
        /// from a missing event definition or current page, is swallowed so rendering continues.
        /// </summary>
        public static void AddInformationEvent(string componentKey, TestCell testCell, TestCell contactTestAssignment)
        {
            try
            {
                var pageEventDefinition = Tracker.MarketingDefinitions.PageEvents[Constants.InformationPageEventID];
                var message = "TestOn:" + testCell.ToString() + ";TestAssigned:" + contactTestAssignment.ToString();
                PageEventData data = new PageEventData(pageEventDefinition.Alias, pageEventDefinition.Id)
                {
                    Data = "TestInfo",
                    Text = message,
                    DataKey = componentKey
                };
                Tracker.Current.CurrentPage.Register(data);    //shows in analytics report with the given event definition id
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Posts variation changes to the main service only, with no failover. The base URL is read
        /// from configuration on each call instead of using the cached fields.
        /// </summary>
        public static async Task SendComponentVariationsAsync(Score.Model.ComponentVariation changes, string partitionSubKey)
        {
            try
            {
                string serviceUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl) + "/api/updateComponentVariation";
                List<KeyValuePair<string, string>> reqHeader = MakeRequestHeader(_jwtToken);
                await new ScoreReader().PostStreamAsync<SimpleResponse>(_scoreClient, serviceUrl, changes, reqHeader);
            }
            catch(Exception e)
            {
                Sitecore.Diagnostics.Log.Error("Error saving component variations to ML service.", e, "MLHelper");
                //logging is good enough.
            }
        }
        /// <summary>
        /// Creates the per-visitor MLSession on first use and stores it in the tracker session's
        /// custom data, so it lives as long as that session.
        /// </summary>
        public static MLSession GetCurrentMLSession()
        {
            if (Tracker.Current.Session.CustomData.ContainsKey(Constants.MLSession))
            {
                return (MLSession)Tracker.Current.Session.CustomData[Constants.MLSession];
            }
            MLSession session = new MLSession();
            Tracker.Current.Session.CustomData[Constants.MLSession] = session;
            return session;
        }

        /// <summary>
        /// Null when the component has no test cell in this session. ApplyRule then treats the
        /// component as untested.
        /// </summary>
        public static TestCell GetCurrentTestCell(string componentKey)
        {
            Dictionary<string, TestCell> testCellMap = GetCurrentMLSession().TestCellMap;
            if (testCellMap.ContainsKey(componentKey))
            {
                return testCellMap[componentKey];
            }
            return null;
        }
        public static void AddOrUpdateCurrentTestCell(string componentKey, TestCell testCell)
        {
            GetCurrentMLSession().TestCellMap[componentKey] = testCell;
        }
        public static ItemScore GetCurrentScore(string componentKey)
        {
            Dictionary<string, ItemScore> map = GetCurrentMLSession().Score;
            if (map.ContainsKey(componentKey))
            {
                return map[componentKey];
            }
            return null;
        }
        /// <summary>
        /// CTW is stored beside the score, even when the service returned none.
        /// </summary>
        public static void AddOrUpdateCurrentScore(string componentKey, ItemScore score, string ctw)
        {
            MLSession session = GetCurrentMLSession();
            session.Score[componentKey] = score;
            session.CTW[componentKey] = ctw;
        }
        public static ItemScore GetCurrentRandomPick(string componentKey)
        {
            Dictionary<string, ItemScore> map = GetCurrentMLSession().Random;
            if (map.ContainsKey(componentKey))
            {
                return map[componentKey];
            }
            return null;
        }
        public static void AddOrUpdateCurrentRandomPick(string componentKey, ItemScore score)
        {
            GetCurrentMLSession().Random[componentKey] = score;
        }
        public static ScoreLoadStatus GetCurrentLoadStatus(int testId)
        {
            Dictionary<int, ScoreLoadStatus> map = GetCurrentMLSession().LoadStatus;
            if (map.ContainsKey(testId))
            {
                return map[testId];
            }
            return null;
        }
        public static void AddOrUpdateCurrentLoadStatus(int testId, ScoreLoadStatus status)
        {
            GetCurrentMLSession().LoadStatus[testId] = status;
        }
        /// <summary>
        /// Despite the name, an existing entry is kept. Only the first list for a component is
        /// stored, and the same rule applies to ItemNames and LinksInItem below.
        /// </summary>
        public static void AddOrUpdateVariations(string componentKey, IEnumerable<string> variationList)
        {
            MLSession session = GetCurrentMLSession();
            if(!session.Variations.ContainsKey(componentKey))
            {
                session.Variations[componentKey] = variationList;
            }
        }
        public static void AddOrUpdateItemNames(string itemId, string name)
        {
            MLSession session = GetCurrentMLSession();
            if (!session.ItemNames.ContainsKey(itemId))
            {
                session.ItemNames[itemId] = name;
            }
        }
        public static void AddOrUpdateLinksInItem(string itemId, HashSet<string> links)
        {
            MLSession session = GetCurrentMLSession();
            if (!session.LinksInItem.ContainsKey(itemId))
            {
                session.LinksInItem[itemId] = links;
            }
        }
        /// <summary>
        /// Requires the key to be present and set to true.
        /// </summary>
        public static bool IsMLVariationResolved(string componentKey)
        {
            Dictionary<string,bool> map = GetCurrentMLSession().ResolvedMLVariation;
            return map.ContainsKey(componentKey) && map[componentKey];
        }

        /// <summary>
        /// Removes all leading "{" and trailing "}" characters and lower-cases the rest, so
        /// "{AB-CD}" becomes "ab-cd". Null and empty input are returned unchanged, and the sibling
        /// helpers follow the same rules.
        /// </summary>
        public static string TrimBraceNToLower(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return uid;
            else
                return uid.TrimStart('{').TrimEnd('}').ToLower();
        }
        public static string TrimBraceNToUpper(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return uid;
            else
                return uid.TrimStart('{').TrimEnd('}').ToUpper();
        }
        public static string TrimBrace(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return uid;
            else
                return uid.TrimStart('{').TrimEnd('}');
        }
        /// <summary>
        /// Keeps the original casing, so "{AB-CD}" becomes "ABCD".
        /// </summary>
        public static string TrimBraceNoHyphen(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return uid;
            else
                return uid.TrimStart('{').TrimEnd('}').Replace("-", "");
        }
        /// <summary>
        /// Fetches dashboard data as the raw response string, using the same main-then-failover
        /// pattern and rethrow rules as PostApiRequest but against the dashboard URLs. The request
        /// body is an anonymous object that includes the AI-lite flag.
        /// </summary>
        public static string ReadDashboardData(string type, string componentId
            , string startDate, string endDate, string datasourceid)
        {
            var dataReq = new { Type = type, ComponentId = componentId, 
                StartDate = startDate, EndDate = endDate, DataSourceId = datasourceid , AiLite = _aiLiteVersion};
            try
            {
                List<KeyValuePair<string, string>> reqHeader = MakeRequestHeader(_jwtToken);
                return new ScoreReader().PostStreamAsync(_scoreClient, _dashboardUrl, dataReq, reqHeader).GetAwaiter().GetResult();
            }
            catch (DataNotFoundException)
            {
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "DashboardData",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        Severity = "Warn",
                        Message = $"No {type} data found from main service",
                        UniqueCode = "SC_PLG_0011"
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
            catch (RestApiException e)
            {
                // Same rule as for scores: an empty or identical failover dashboard URL means
                // there is nothing else to try.
                bool isMainService = string.IsNullOrEmpty(_failoverDashboardUrl) || _dashboardUrl == _failoverDashboardUrl;
                string message = isMainService
                    ? $"Unable to get {type} data from main service: HttpStatus {e.HttpStatusCode}: {e.ToString()}"
                    : $"Unable to get {type} data from main service, to try failover service: HttpStatus {e.HttpStatusCode}: {e.Message}";
                string severity = isMainService ? "Error" : "Warn";
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "DashboardData",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        Severity = severity,
                        Message = message,
                        UniqueCode = "SC_PLG_0012",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                if (isMainService)
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                bool isMainService = string.IsNullOrEmpty(_failoverDashboardUrl) || _dashboardUrl == _failoverDashboardUrl;
                string message = isMainService
                    ? $"Unable to get {type} data from main service: " + e.ToString()
                    : $"Unable to get {type} data from main service, to try failover service: " + e.Message;
                string severity = isMainService ? "Error" : "Warn";
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "DashboardData",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        Severity = severity,
                        Message = message,
                        UniqueCode = "SC_PLG_0013",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                if (isMainService)
                {
                    throw;
                }
            }
            // Reached only after a main-service failure when a distinct failover dashboard URL
            // exists. Every failure here is rethrown.
            try
            {
                List<KeyValuePair<string, string>> reqHeader = MakeRequestHeader(_failoverJwtToken);
                return new ScoreReader().PostStreamAsync(_scoreClient, _failoverDashboardUrl, dataReq, reqHeader).GetAwaiter().GetResult();
            }
            catch (DataNotFoundException)
            {
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "DashboardData",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        Severity = "Warn",
                        Message = $"No {type} data found from failover service",
                        UniqueCode = "SC_PLG_0014"
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
            catch (RestApiException e)
            {
                var message = $"Unable to get {type} data from both main and failover service: HttpStatus {e.HttpStatusCode}: {e.ToString()}";
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "DashboardData",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        Severity = "Error",
                        Message = message,
                        UniqueCode = "SC_PLG_0015",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }
            catch (Exception e)
            {
                var message = $"Unable to get {type} data from both main and failover service: " + e.ToString();
                TelemetryItem telemetry = new TelemetryItem()
                {
                    EventName = "DashboardData",
                    EventProperty = new EventProperty()
                    {
                        TenantId = _tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = Dns.GetHostName(),
                        Severity = "Error",
                        Message = message,
                        UniqueCode = "SC_PLG_0016",
                        ExceptionName = e.GetType().Name
                    }
                };
                TelemetryQueue.Instance().QueueItem(telemetry);
                throw;
            }



        }
    }
}
