/*
 * Builds a working Sitecore site in this process: the constructor starts the local AI service
 * server, sends Kinesis traffic and the plug-in's empty tenant, URL and token settings to it,
 * loads the plug-in config and fills the web database. StartVisit then opens a new visit on the
 * static Tracker. Render and Request both act on that visit: Render runs the ML condition and
 * action as a rendering rule, and Request runs an .ashx handler. RunPipeline runs processors from
 * the same loaded config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using AIService;
using Sitecore.Analytics;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Layouts;
using Sitecore.ML.Extension.Event.Model;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.Rule.Conditions;
using Sitecore.Pipelines;
using Sitecore.Rules;
using Sitecore.Rules.ConditionalRenderings;
using Sitecore.Rules.Conditions;

namespace Sitecore.ML.Extension.Example
{
    // Does Sitecore's part for the plug-in: its settings and pipelines from the plug-in's config file, the web
    // database's content, the page-event definitions, a visitor's visit, renderings with their rules and handler requests.
    public class SitecoreHost
    {
        public static readonly ID HomeId = new ID("{A0000000-0000-0000-0000-000000000001}");
        public static readonly ID OffersId = new ID("{A0000000-0000-0000-0000-000000000002}");
        public static readonly ID BannersId = new ID("{B0000000-0000-0000-0000-000000000010}");
        public static readonly ID LinkFieldId = new ID("{F0000000-0000-0000-0000-000000000001}");
        public const string MLRenderingId = "{C0000000-0000-0000-0000-000000000001}";

        private readonly XmlDocument _config = new XmlDocument();

        public SitecoreHost(string webRoot, string dataFile)
        {
            WebRoot = webRoot;
            AppDomain.CurrentDomain.SetData(".appPath", webRoot + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            File.Delete(Path.Combine(webRoot, "App_Config\\Include\\ML\\MLServiceSettings.xml")); // a new site: no settings saved by an earlier run
            AIService = new AIServiceServer(dataFile);
            // The AWS SDK for .NET reads a Kinesis-specific endpoint and signing credentials from
            // these variables, so a Kinesis client created later in this process sends to the
            // local server.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_KINESIS", AIService.Url);
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "stand-in");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "stand-in");

            _config.Load(Path.Combine(webRoot, "App_Config", "Include", "Sitecore.ML.Extension.config"));
            var values = new Dictionary<string, string> { ["TenantId"] = AIService.TenantId, ["ML.Config.BaseUrl"] = AIService.Url, ["ML.Config.Token"] = AIService.Token };
            foreach (XmlElement setting in _config.SelectNodes("/configuration/sitecore/settings/setting"))
            {
                string name = setting.GetAttribute("name");
                // An empty value for TenantId, ML.Config.BaseUrl or ML.Config.Token takes the
                // server's value; for example, an empty value for ML.Config.Token becomes
                // AIService.Token. A non-empty value in the file wins, and any other empty setting
                // stays empty.
                Settings.SetSetting(name, setting.GetAttribute("value") == "" && values.ContainsKey(name) ? values[name] : setting.GetAttribute("value"));
            }
            AddContent();
        }

        public string WebRoot { get; }

        public AIServiceServer AIService { get; }

        public Database Web { get; } = Database.GetDatabase("web");

        /// <summary>
        /// Creates each processor listed under the named pipeline, in document order, with its
        /// parameterless constructor and calls its public Process with args. An unknown name does
        /// nothing. A type that won't load, or an exception in Process (wrapped in
        /// TargetInvocationException), stops the run.
        /// </summary>
        public void RunPipeline(string name, PipelineArgs args)
        {
            foreach (XmlElement processor in _config.SelectNodes("/configuration/sitecore/pipelines/" + name + "/processor"))
            {
                Type type = Type.GetType(processor.GetAttribute("type"), true);
                type.GetMethod("Process").Invoke(Activator.CreateInstance(type), new object[] { args });
            }
        }

        private void AddContent()
        {
            Context.Database = Web;
            Item content = Web.AddItem("content", Web.AddItem("sitecore"));
            Item home = Web.AddItem("Home", content, HomeId);
            Web.AddItem("Offers", home, OffersId);
            Item banners = Web.AddItem("Banners", Web.AddItem("Data", content), BannersId);
            var template = new TemplateItem(new TemplateFieldItem(LinkFieldId, "General Link"));
            foreach (var season in new[] { "Spring", "Summer", "Autumn" })
            {
                // The last digit is the folder's child count plus one, read before adding: Spring
                // ends 011, Summer 012 and Autumn 013. Past nine children the last group would
                // grow too long for a GUID.
                Item variation = Web.AddItem(season, banners, new ID("{B0000000-0000-0000-0000-00000000001" + (banners.Children.Count() + 1) + "}"), template);
                variation.InnerData.Fields[LinkFieldId] = "<link text=\"" + season + " offer\" linktype=\"external\" url=\"http://www.example.com/" + season.ToLowerInvariant() + "?sc_ai_trk&amp;campaign=" + season.ToLowerInvariant() + "\" />";
            }
            Web.AddItem(Constants.SitecoreAIClickedGoalName, Web.AddItem("Goals", Web.AddItem("system", Web.GetItem("/sitecore"))), new ID(Constants.SitecoreAIClickedGoalId));

            Tracker.MarketingDefinitions.PageEvents.Add(new PageEventDefinition { Id = MLComponentViewedEvent.EventDefinitionId, Alias = "MLComponentViewedEvent" });
            Tracker.MarketingDefinitions.PageEvents.Add(new PageEventDefinition { Id = Constants.InformationPageEventID, Alias = "ML Information" });
            // PageContext.Register copies IsGoal and these 20 points onto each page event
            // registered with this Id.
            Tracker.MarketingDefinitions.PageEvents.Add(new PageEventDefinition { Id = Constants.SitecoreAIClickedGoalId, Alias = Constants.SitecoreAIClickedGoalName, IsGoal = true, Points = 20 });
        }

        // A new visitor's visit, starting on the given page.
        public void StartVisit(ID pageId, string userAgent = "Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0")
        {
            // StartTracking makes a new context only when none exists, so ending first is what
            // gives a new contact, session and interaction.
            Tracker.EndTracking();
            Tracker.StartTracking();
            Tracker.Current.Interaction.UserAgent = userAgent;
            Tracker.Current.Interaction.SiteName = "website";
            Tracker.Current.Interaction.Language = "en";
            Tracker.Current.Interaction.NewPage(pageId.Guid);
        }

        // Renders a rendering of the Banners datasource (or the given one) whose personalisation rule holds the ML condition
        // and the ML action, and returns the datasource that the rule chose.
        public string Render(string renderingId, RuleCondition<ConditionalRenderingsRuleContext> condition = null, ID ruleId = null, string datasource = null)
        {
            var reference = new RenderingReference { Database = Web, UniqueId = renderingId, Placeholder = "main" };
            reference.Settings.DataSource = datasource ?? BannersId.ToString();
            var rule = new Rule<ConditionalRenderingsRuleContext> { Condition = condition ?? new MachineLearningCondition<ConditionalRenderingsRuleContext>() };
            rule.UniqueId = ruleId ?? rule.UniqueId;
            rule.Actions.Add(new MachineLearningAction<ConditionalRenderingsRuleContext>());
            reference.Settings.Rules.Rules.Add(rule);
            // The action writes its pick into reference.Settings.DataSource only when the
            // condition holds; otherwise the starting datasource is returned.
            reference.Settings.Rules.Run(new ConditionalRenderingsRuleContext(reference));
            return reference.Settings.DataSource;
        }

        // Serves a request with the handler that the .ashx file at its path names.
        public HttpResponse Request(string pathAndQuery, TextWriter output)
        {
            // Splits at the first '?' only; with no '?' the query is empty.
            string[] parts = pathAndQuery.Split(new[] { '?' }, 2);
            string ashx = File.ReadAllText(Path.Combine(WebRoot, parts[0].TrimStart('/')));
            // The class named in the .ashx directive's Class attribute; with no match the name is
            // empty and Type.GetType throws.
            var handler = (IHttpHandler)Activator.CreateInstance(Type.GetType(Regex.Match(ashx, "Class=\"([^\"]+)\"").Groups[1].Value, true));
            // Each request gets a new HttpContext whose response writes into output.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost" + parts[0], parts.Length > 1 ? parts[1] : ""), new HttpResponse(output));
            handler.ProcessRequest(HttpContext.Current);
            return HttpContext.Current.Response;
        }
    }
}
