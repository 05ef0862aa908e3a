/*
 * Drives one simulated site visit in order and prints each step's result to the console. A
 * SitecoreHost is built over the webroot folder and an AI service data file, the initialize
 * pipeline runs, and Main waits for the banner's A/B test. The ML rendering's chosen datasource is
 * rendered and its link field run through renderField. The tracked link and the dashboard handler
 * are then requested, the session is ended, and each page event is converted to an xConnect event.
 * The steps share the host, Tracker.Current and Context.User, and tracking ends only after the
 * page events have been read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Sitecore.Analytics;
using Sitecore.Analytics.XConnect.DataAccess.Pipelines.ConvertToXConnectEventPipeline;
using Sitecore.Data.Items;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.XConnect.Model;
using Sitecore.Pipelines;
using Sitecore.Pipelines.RenderField;

namespace Sitecore.ML.Extension.Example
{
    // The plug-in's start: one visit to a site, with this program doing Sitecore's part.
    // Usage: mono Example.exe [AI service data file]
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Discards Sitecore log output so the console shows only the lines Main writes.
            Sitecore.Diagnostics.Log.Writer = TextWriter.Null;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The first argument, when given, names the AI service data file; otherwise
            // sample-data.json beside the executable is used.
            var host = new SitecoreHost(Path.Combine(baseDir, "webroot"), args.Length > 0 ? args[0] : Path.Combine(baseDir, "sample-data.json"));
            Console.WriteLine("AI service stand-in: " + host.AIService.Url + " (tenant " + host.AIService.TenantId + ")");

            host.RunPipeline("initialize", new PipelineArgs());
            // The component key pairs the home item's GUID, in the default lower-case hyphenated
            // form, with the rendering ID stripped of its braces and lower-cased, so "{AB-CD}"
            // becomes "ab-cd".
            var component = new Component(SitecoreHost.HomeId.Guid.ToString(), SitecoreHost.MLRenderingId.Trim('{', '}').ToLowerInvariant());
            // Waits at most 100 × 100 ms, about 10 s, for the component test to appear; if it
            // never does, test below is null and is printed as none.
            for (int i = 0; i < 100 && MLComponentSetting.GetComponentTest(component) == null; i++)
            {
                Thread.Sleep(100);
            }
            var test = MLComponentSetting.GetComponentTest(component);
            Console.WriteLine("initialize: settings from the config service: Service.BaseUrl = " + MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl)
                + ", AILite = " + MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyAILiteVersion));
            Console.WriteLine("initialize: A/B test of the banner: " + (test == null ? "none" : "TestId " + test.TestId + ", ML " + test.MLPercentage + "%, "
                + test.TotalCoinFaces + " coin faces, revoked cells " + string.Join(",", test.RevokedCells)));

            host.StartVisit(SitecoreHost.HomeId);
            string datasource = host.Render(SitecoreHost.MLRenderingId);
            Item shown = host.Web.GetItem(datasource);
            Console.WriteLine("rule: the ML rule chose the datasource " + datasource + " (" + shown.Paths.FullPath + ")");

            // The link URL is later pulled from a location.href='...' handler that the renderField
            // pipeline is expected to put into Result.FirstPart.
            var renderField = new RenderFieldArgs(shown, shown.InnerData.Fields[SitecoreHost.LinkFieldId]);
            host.RunPipeline("renderField", renderField);
            Console.WriteLine("renderField: " + renderField.Result);

            // A page with an empty item ID is current while the tracked link request runs; the
            // offers page is added once that request returns.
            Tracker.Current.Interaction.NewPage(Guid.Empty);
            // Takes the text between the quotes of location.href='...'; without a match,
            // Groups[1].Value is an empty string, and that empty string is what gets requested.
            string onclick = Regex.Match(renderField.Result.FirstPart, "location.href='([^']+)'").Groups[1].Value;
            var response = host.Request(onclick, new StringWriter());
            Console.WriteLine("TrackedLinkHandler: " + onclick + " -> " + response.StatusCode + " " + response.RedirectLocation);
            Tracker.Current.Interaction.NewPage(SitecoreHost.OffersId.Guid);

            // The dashboard request is made as a signed-in user.
            Context.User.IsAuthenticated = true;
            var output = new StringWriter();
            host.Request("/Event/Handler/MLDashboardData.ashx?type=Traffic&start=2026-12-01", output);
            Console.WriteLine("MLDashboardData: " + output);

            host.RunPipeline("sessionEnd", new PipelineArgs());
            foreach (var record in host.AIService.KinesisRecords)
            {
                Console.WriteLine("sessionEnd: Kinesis stream " + record["StreamName"] + ", partition key " + record["PartitionKey"] + ": " + record["Data"]);
            }

            // Page events from every page of the interaction go through convertToXConnectEvent one
            // at a time; a null Result means no event was produced, and nothing is printed for it.
            foreach (var pageEvent in Tracker.Current.Interaction.GetPages().SelectMany(p => p.PageEvents))
            {
                var convert = new ConvertToXConnectEventArgs(pageEvent);
                host.RunPipeline("convertToXConnectEvent", convert);
                if (convert.Result != null)
                {
                    Console.WriteLine("convertToXConnectEvent: " + convert.Result.GetType().Name + " " + JsonConvert.SerializeObject(convert.Result));
                }
            }
            Tracker.EndTracking();

            Console.WriteLine("xConnect model: " + MLXdbModel.Model.Name + " " + MLXdbModel.Model.Version);
            host.AIService.Dispose();
        }
    }
}
