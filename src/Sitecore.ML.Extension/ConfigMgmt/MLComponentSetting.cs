/*
 * Keeps a process-wide cache of ML component settings fetched from a remote service. The cache
 * holds component-to-test assignments with their A/B tests, a default datasource per component,
 * and component remappings. CheckMLComponentSettings decides when to refresh and starts
 * LoadSettingsFromService in the background. That method loads tests first and fetches default
 * scores and mappings only when some component has a test. Each load goes to the primary service
 * and, if that fails, to a failover one, reporting the outcome and its duration to telemetry.
 * Loaders build new dictionaries and swap them in whole, so the static lookups read either the
 * previous map or the complete new one.
 */
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.RestApi;
using Sitecore.ML.Extension.RestApi.Ex;
using Sitecore.ML.Extension.Score.Model;
using Sitecore.ML.Extension.Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Diagnostics;

namespace Sitecore.ML.Extension.ConfigMgmt
{
    /// <summary>
    /// Singleton held in _MLComponentSetting. All public lookups are static and read this instance,
    /// which starts with empty maps and Loaded false until a background load finishes.
    /// </summary>
    public class MLComponentSetting
    {
        /// <summary>
        /// Guards only the periodic refresh decision, so one thread per expiry starts a load.
        /// Lookups take no lock.
        /// </summary>
        private static readonly Object _LockObj = new Object();
        public static MLComponentSetting _MLComponentSetting = new MLComponentSetting();
        /// <summary>
        /// Set true after any single load type succeeds, on either the primary or the failover
        /// service. The on-demand path uses it to skip loading.
        /// </summary>
        public bool Loaded { get; set; }
        /// <summary>
        /// UTC time after which the next periodic check starts a refresh. The default
        /// DateTime.MinValue makes the first periodic check load.
        /// </summary>
        public DateTime Expired { get; set; }

        private Dictionary<string, int> MLScoreReadinessMap { get; set; }
        /// <summary>
        /// Component key to the component it should be treated as. Replaced whole by the mapping
        /// load.
        /// </summary>
        private Dictionary<string, Component> MLComponentMapping { get; set; }
        /// <summary>
        /// Component key to test id. The wildcard key built from "*","*","*" serves as the fallback
        /// for every component.
        /// </summary>
        private Dictionary<string, int> MLComponentToTestMap { get; set; }
        private Dictionary<int, ABTest> MLTestMap { get; set; }
        /// <summary>
        /// Component key to the default datasource id taken from the default-score response.
        /// </summary>
        private Dictionary<string, string> MLDefaultScoreMap { get; set; }

        private MLComponentSetting()
        {
            Loaded = false;
            MLScoreReadinessMap = new Dictionary<string, int>();
            MLComponentMapping = new Dictionary<string, Component>();
            MLComponentToTestMap = new Dictionary<string, int>();
            MLTestMap = new Dictionary<int, ABTest>();
            MLDefaultScoreMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// With onDemand true, it loads once if nothing has loaded yet and otherwise returns.
        /// Without it, it refreshes at most once per interval. Both paths push Expired forward
        /// before starting the fire-and-forget load, which keeps the periodic path from starting a
        /// second load while one runs.
        /// </summary>
        public static void CheckMLComponentSettings(Boolean onDemand = false)
        {
            if (onDemand && _MLComponentSetting.Loaded)
            {
                return;
            }

            int loadIntervalMin = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyComponentSettingLoadIntervalInMinutes);
            // Out-of-range values fall back to 5 minutes. For example, 0 or 2000 both become 5,
            // while 1440 is kept.
            if (loadIntervalMin < 1 || loadIntervalMin > 1440)
            {
                loadIntervalMin = 5;
            }

            if (onDemand)
            {
                _MLComponentSetting.Expired = DateTime.UtcNow.AddMinutes(loadIntervalMin);
                _ = Task.Run(() => LoadSettingsFromService());
                return;
            }
            DateTime cTime = DateTime.UtcNow;
            // Lock-free fast path: while the cache is fresh, most calls end here.
            if (cTime <= _MLComponentSetting.Expired)
            {
                return;
            }
            lock (_LockObj)
            {
                // Rechecked under the lock because another thread may have moved Expired forward
                // after cTime was read. Only the first thread past expiry starts a load.
                if (cTime > _MLComponentSetting.Expired)
                {
                    _MLComponentSetting.Expired = DateTime.UtcNow.AddMinutes(loadIntervalMin);
                    _ = Task.Run(() => LoadSettingsFromService());
                }
            }
        }

        public static Component GetMappedComponent(Component component)
        {
            return GetMappedComponent(component.Key());
        }
        /// <summary>
        /// Returns the mapped component, or null when the key has no mapping, including before the
        /// first mapping load.
        /// </summary>
        public static Component GetMappedComponent(string key)
        {
            if (_MLComponentSetting.MLComponentMapping.TryGetValue(key, out Component component))
            {
                return component;
            }
            return null;
        }

        public static ABTest GetComponentTest(Component component)
        {
            return GetComponentTest(component.Key());
        }

        /// <summary>
        /// Looks up the component's own test first, then the test registered for the wildcard
        /// component. A test id with no matching test falls through to the wildcard. For example, a
        /// key with no entry, plus a wildcard entry pointing at test 7 that exists in MLTestMap,
        /// returns test 7. Null means neither lookup resolved.
        /// </summary>
        public static ABTest GetComponentTest(string key)
        {
            if (_MLComponentSetting.MLComponentToTestMap.TryGetValue(key, out int testId))
            {
                if (_MLComponentSetting.MLTestMap.TryGetValue(testId, out ABTest test))
                {
                    return test;
                }
            }
            var allDataKey = (new Component("*", "*", "*")).Key();
            if (_MLComponentSetting.MLComponentToTestMap.TryGetValue(allDataKey, out int allDataTestId))
            {
                if (_MLComponentSetting.MLTestMap.TryGetValue(allDataTestId, out ABTest test))
                {
                    return test;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the default datasource id for a key built from page, component and rule ids, or
        /// null when there is none.
        /// </summary>
        public static string GetDefaultScore(string componentKey)
        {
            if (_MLComponentSetting.MLDefaultScoreMap.TryGetValue(componentKey, out string defaultItemId))
            {
                return defaultItemId;
            }
            return null;
        }

        /// <summary>
        /// Fetches component mappings using tenant and bearer-token headers. A duplicate component
        /// key makes Add throw, which aborts this load and leaves the previous map in place.
        /// </summary>
        private static async Task LoadMLComponentMappingInOneService(string baseUrl, string tenantId, string jwtToken, int timeout)
        {
            string apiUrl = baseUrl.TrimEnd('/') + "/api/getComponentMapping";
            var customHeader = new List<KeyValuePair<string, string>>();
            customHeader.Add(new KeyValuePair<string, string>("TenantId", tenantId));
            customHeader.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + jwtToken));

            Reader reader = new Reader();
            List<MLComponentMappingData> mappingDataList = await reader.ReadAsync<List<MLComponentMappingData>>(apiUrl, customHeader, timeout);
            Dictionary<string, Component> componentMap = new Dictionary<string, Component>();
            foreach (MLComponentMappingData mappingData in mappingDataList)
            {
                componentMap.Add(mappingData.Component.Key(), mappingData.MapTo);
            }


            _MLComponentSetting.MLComponentMapping = componentMap;
        }

        /// <summary>
        /// Fetches tests and component-test links, precomputes each test's cell weighting, then
        /// swaps both maps. A duplicate test id or component key throws before either map is
        /// replaced.
        /// </summary>
        private static async Task LoadMLComponentTestsInOneService(string baseUrl, string tenantId, string jwtToken, int timeout)
        {
            string apiTestsUrl = baseUrl.TrimEnd('/') + "/api/getComponentTests";
            var customHeader = new List<KeyValuePair<string, string>>();
            customHeader.Add(new KeyValuePair<string, string>("TenantId", tenantId));
            customHeader.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + jwtToken));
            Reader reader = new Reader();
            MLComponentTestData testData = await reader.ReadAsync<MLComponentTestData>(apiTestsUrl, customHeader, timeout);
            Dictionary<int, ABTest> abTestMap = new Dictionary<int, ABTest>();
            foreach (ABTest test in testData.Tests)
            {
                DistributeCells(test);
                abTestMap.Add(test.TestId, test);
            }
            Dictionary<string, int> compTestMap = new Dictionary<string, int>();
            foreach (ComponentTest compTest in testData.ComponentTests)
            {
                compTestMap.Add(compTest.Component.Key(), compTest.TestId);
            }

            // The two assignments are separate, so a reader between them can see the new tests
            // alongside the old component links.
            _MLComponentSetting.MLTestMap = abTestMap;
            _MLComponentSetting.MLComponentToTestMap = compTestMap;
        }

        /// <summary>
        /// Turns CellDistribution, a comma list of cell:weight pairs, into a lookup from coin face
        /// to cell. Each cell from 2 to CellCount+1 owns a run of consecutive faces as long as its
        /// weight, so drawing a face in 0..TotalCoinFaces-1 picks a cell in proportion to its
        /// weight.
        /// </summary>
        private static void DistributeCells(ABTest test)
        {
            Dictionary<int, int> distribution = new Dictionary<int, int>();
            string cellDistribution = test.CellDistribution;
            if (!String.IsNullOrEmpty(cellDistribution))
            {
                string[] tokens = cellDistribution.Split(',');
                // A token that fails to parse, including one with no ':', is logged, queued to
                // telemetry and skipped. The remaining tokens still count.
                foreach (string token in tokens)
                {
                    string[] pair = token.Split(':');
                    try
                    {
                        int cell = int.Parse(pair[0]);
                        int weight = int.Parse(pair[1]);
                        // The first weight given for a cell wins, and later duplicates are
                        // ignored.
                        if (!distribution.ContainsKey(cell))
                        {
                            distribution[cell] = weight;
                        }
                    }
                    catch (Exception ex)
                    {
                        string msg = "Unable to parse cell distribution " + cellDistribution + ": " + ex.ToString();
                        Log.Error(msg, "MLComponentSetting");
                        // track error
                        string tenantId = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTenantId);
                        var telemetry = new TelemetryItem()
                        {
                            EventName = "LoadMLComponentTest",
                            EventProperty = new EventProperty()
                            {
                                TenantId = tenantId,
                                Timestamp = DateTime.UtcNow,
                                Host = System.Net.Dns.GetHostName(),
                                Severity = "Error",
                                Message = msg,
                                UniqueCode = "SC_PLG_0103"
                            }

                        };
                        TelemetryQueue.Instance().QueueItem(telemetry);
                    }
                }
            }
            int lastIndex = 0;
            Dictionary<int, int> coinFaceToCell = new Dictionary<int, int>();
            // Worked example: CellCount 3 with "2:50,3:0,4:2000" gives cell 2 faces 0-49 and
            // revokes cell 3. Cell 4 is clamped to 1000 and gets faces 50-1049, so TotalCoinFaces
            // is 1050.
            for (int i = 2; i <= test.CellCount + 1; i++)
            {
                // Unlisted cells get weight 100, so an empty distribution gives every cell 100
                // faces.
                int weight = 100;
                if (distribution.ContainsKey(i)) {
                    weight = distribution[i];
                }
                // A zero or negative weight leaves the cell out of the draw and records it in
                // RevokedCells.
                if (weight <= 0)
                {
                    test.RevokedCells.Add(i);
                }
                else
                {
                    if (weight > 1000)
                    {
                        weight = 1000;
                    }
                    for (int j = lastIndex; j < lastIndex + weight; j++)
                    {
                        coinFaceToCell[j] = i;
                    }
                    lastIndex = lastIndex + weight;
                }
            }
            // This is 0 when every cell is revoked or CellCount is below 1.
            test.TotalCoinFaces = lastIndex;
            test.CoinFaceToCell = coinFaceToCell;
        }

        /// <summary>
        /// Fetches default scores, asking for test data when the ForTestData setting is on. Keeps
        /// one datasource id per page, component and rule key.
        /// </summary>
        private static async Task LoadMLDefaultScoreInOneService(string baseUrl, string tenantId, string jwtToken, int timeout)
        {
            string apiUrl = baseUrl.TrimEnd('/') + "/api/getDefaultScore";
            if (MLConfigSetting._MLConfigSetting.GetBoolSetting(MLConfigSetting.KeyForTestData))
            {
                apiUrl = apiUrl + "?ForTestData=1";
            }
            var customHeader = new List<KeyValuePair<string, string>>();
            customHeader.Add(new KeyValuePair<string, string>("TenantId", tenantId));
            customHeader.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + jwtToken));

            Reader reader = new Reader();
            ScoreResponse scoreResponse = await reader.ReadAsync<ScoreResponse>(apiUrl, customHeader, timeout);

            Dictionary<string, string> componentMap = new Dictionary<string, string>();
            foreach (PageData pageData in scoreResponse.ComponentData)
            {
                string pageId = pageData.PageId;
                // Entries without a component id are skipped.
                if (!String.IsNullOrEmpty(pageData.ComponentId))
                {
                    string compId = pageData.ComponentId;
                    string ruleId = pageData.RuleId;
                    string dataSourceId = pageData.Datasource;
                    // if no ruleId, use the default value for unpersonalized ruleId
                    if (String.IsNullOrEmpty(ruleId))
                    {
                        ruleId = Constants.ComponentLevelDefaultRuleId;
                    }
                    List<string> items = pageData.Items;
                    // When no datasource is given, the first listed item stands in for it and is
                    // removed from the response's item list. With neither a datasource nor items,
                    // the stored value stays null or empty.
                    if (String.IsNullOrEmpty(dataSourceId) && items.Count > 0)
                    {
                        dataSourceId = items[0];
                        items.RemoveAt(0);
                    }
                    Component comp = new Component(pageId, compId, ruleId);
                    // Uses the indexer rather than Add, so a repeated key keeps the last entry
                    // instead of failing the load.
                    componentMap[comp.Key()] = dataSourceId;
                }
            }
            _MLComponentSetting.MLDefaultScoreMap = componentMap;
        }


        /// <summary>
        /// Order matters: tests load first because the size of the component-to-test map decides
        /// whether the other two loads run. If that map is empty, the default-score and mapping
        /// maps keep whatever they held before.
        /// </summary>
        public static async Task LoadSettingsFromService()
        {
            //First load ml component test info
            await LoadSettingFromService(Constants.LoadMLComponentTest);
            //set up MLDefaultScore and MLComponentMapping if test info is not empty
            if (_MLComponentSetting.MLComponentToTestMap.Count > 0)
            {
                await LoadSettingFromService(Constants.LoadMLDefaultScore);
                await LoadSettingFromService(Constants.LoadMLComponentMapping);
            }

        }

        /// <summary>
        /// Loads one setting type from the primary service. Only on failure does it try the
        /// failover URL, and it skips that step when no failover is configured or it equals the
        /// primary. A failover without its own token reuses the primary token.
        /// </summary>
        public static async Task LoadSettingFromService(string type)
        {
            string tenantId = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTenantId);
            string baseUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl);
            string jwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceToken);
            int timeout = SettingLoader.GetTimeoutSec();

            bool loaded = await LoadOneTypeSettingFromOneService(type, baseUrl, tenantId, jwtToken, timeout);
            // if not loaded load from failover
            if (loaded)
            {
                return;
            }
            string failoverBaseUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrlFailover);
            if (String.IsNullOrEmpty(failoverBaseUrl) || failoverBaseUrl == baseUrl)
            {
                return;
            }
            string failoverJwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceTokenFailover);
            // if failover jwtToken is empty, jwtToken will be used.
            if (String.IsNullOrEmpty(failoverJwtToken))
            {
                failoverJwtToken = jwtToken;
            }

            await LoadOneTypeSettingFromOneService(type, failoverBaseUrl, tenantId, failoverJwtToken, timeout);
        }

        /// <summary>
        /// Dispatches on type, marks the settings loaded and queues an Info telemetry item with the
        /// call duration. Any exception is logged, queued as an Error item with its duration, and
        /// turned into false so the caller can fail over.
        /// </summary>
        private static async Task<bool> LoadOneTypeSettingFromOneService(string type, string url, string tenantId, string jwtToken, int timeout)
        {
            DateTime started = DateTime.UtcNow;
            try
            {
                if (type == Constants.LoadMLDefaultScore)
                {
                    await LoadMLDefaultScoreInOneService(url, tenantId, jwtToken, timeout);
                }
                else if (type == Constants.LoadMLComponentMapping)
                {
                    await LoadMLComponentMappingInOneService(url, tenantId, jwtToken, timeout);
                }
                else if (type == Constants.LoadMLComponentTest)
                {
                    await LoadMLComponentTestsInOneService(url, tenantId, jwtToken, timeout);
                }
                _MLComponentSetting.Loaded = true;

                // track telemetry duration
                long loadDurationMS = (long)(DateTime.UtcNow.Subtract(started).TotalMilliseconds);

                var success = new TelemetryItem()
                {
                    EventName = type,
                    EventProperty = new EventProperty()
                    {
                        TenantId = tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = System.Net.Dns.GetHostName(),
                        Severity = "Info",
                        Message = "on " + url,
                        UniqueCode = "SC_PLG_0101"
                    },
                    Metrics = new List<Telemetry.Metric>(new Telemetry.Metric[]
                    {
                        new Telemetry.Metric()
                        {
                            Name = "ApiDurationMS",
                            Value = loadDurationMS.ToString(),
                            Type = "integer"
                        }
                    })
                };
                TelemetryQueue.Instance().QueueItem(success);
                return true;
            }
            catch (Exception ex)
            {
                string msg = "Unable to " + type + " from service - " + url + ": " + ex.ToString();
                Log.Error(msg, "MLComponentSetting");
                long loadDurationMS = (long)(DateTime.UtcNow.Subtract(started).TotalMilliseconds);

                var error = new TelemetryItem()
                {
                    EventName = type,
                    EventProperty = new EventProperty()
                    {
                        TenantId = tenantId,
                        Timestamp = DateTime.UtcNow,
                        Host = System.Net.Dns.GetHostName(),
                        Severity = "Error",
                        Message = msg,
                        UniqueCode = "SC_PLG_0102"
                    },
                    Metrics = new List<Telemetry.Metric>(new Telemetry.Metric[]
                    {
                        new Telemetry.Metric()
                        {
                            Name = "ApiDurationMS",
                            Value = loadDurationMS.ToString(),
                            Type = "integer"
                        }
                    })
                };
                TelemetryQueue.Instance().QueueItem(error);
                return false;
            }
        }


    }
}
