// Stand-in for Sitecore XP's tracker and analytics (Sitecore.Analytics*.dll, Sitecore.Xdb.Configuration), which no
// registry serves: the visit that the host started (session, contact, interaction, pages and their page events), the
// page-event definitions, and the convertToXConnectEvent processor base. Only what Sitecore.ML.Extension calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Analytics.Data;
using Sitecore.Analytics.Model;
using Sitecore.Analytics.Tracking;
using Sitecore.XConnect;
using Sitecore.XConnect.Client.Configuration;

namespace Sitecore.Analytics
{
    public static class Tracker
    {
        public static TrackingContext Current { get; private set; }

        public static bool IsActive => Current != null && Current.IsActive;

        public static PageEventDefinitions MarketingDefinitions { get; } = new PageEventDefinitions();

        // Starts a visit of a new contact when none is going on.
        public static void StartTracking()
        {
            if (Current == null)
            {
                Current = new TrackingContext();
            }
            Current.IsActive = true;
        }

        // Host side: the visit is over (after the sessionEnd pipeline).
        public static void EndTracking()
        {
            Current = null;
        }
    }

    public class PageEventDefinitions
    {
        private readonly Dictionary<Guid, PageEventDefinition> _definitions = new Dictionary<Guid, PageEventDefinition>();

        public PageEventDefinitions PageEvents => this;

        public PageEventDefinition this[Guid id] => _definitions.TryGetValue(id, out var definition) ? definition : null;

        public void Add(PageEventDefinition definition) { _definitions[definition.Id] = definition; }
    }

    public class PageEventDefinition
    {
        public Guid Id { get; set; }

        public string Alias { get; set; }

        public bool IsGoal { get; set; }

        public int Points { get; set; }
    }
}

namespace Sitecore.Analytics.Data
{
    [Serializable]
    public class PageEventData
    {
        public PageEventData(string name, Guid pageEventDefinitionId)
        {
            Name = name;
            PageEventDefinitionId = pageEventDefinitionId;
        }

        public string Name { get; set; }

        public Guid PageEventDefinitionId { get; set; }

        public DateTime DateTime { get; set; } = DateTime.UtcNow;

        public bool IsGoal { get; set; }

        public int Value { get; set; }

        public string Data { get; set; }

        public string DataKey { get; set; }

        public string Text { get; set; }

        public Dictionary<string, object> CustomValues { get; } = new Dictionary<string, object>();
    }
}

namespace Sitecore.Analytics.Model
{
    public class PageEventsCollection : List<PageEventData>
    {
    }

    public enum ContactSaveMode
    {
        Undefined,
        AlwaysSave,
        NeverSave,
    }

    public class WhoIsInformation
    {
        public string Country { get; set; } = "";

        public string Region { get; set; } = "";
    }

    public class BrowserData
    {
        public string BrowserMajorName { get; set; } = "";

        public string BrowserMinorName { get; set; } = "";

        public string BrowserVersion { get; set; } = "";
    }

    public class OperatingSystemData
    {
        public string Name { get; set; } = "";
    }

    public class PageItemData
    {
        public Guid Id { get; set; }
    }
}

namespace Sitecore.Analytics.Tracking
{
    public class TrackingContext
    {
        public bool IsActive { get; set; }

        public Session Session { get; } = new Session();

        public Contact Contact => Session.Contact;

        public CurrentInteraction Interaction { get; } = new CurrentInteraction();

        public IPageContext CurrentPage => Interaction.CurrentPage;
    }

    public class Session
    {
        public Contact Contact { get; } = new Contact();

        public Dictionary<string, object> CustomData { get; } = new Dictionary<string, object>();
    }

    public class Contact
    {
        public Guid ContactId { get; } = Guid.NewGuid();

        public ContactSystemInfo System { get; } = new ContactSystemInfo();

        public ContactSaveMode ContactSaveMode { get; set; }

        public bool IsNew { get; set; } = true;
    }

    public class ContactSystemInfo
    {
        public int Classification { get; set; }
    }

    public interface IPageContext
    {
        PageItemData Item { get; }

        int Duration { get; }

        PageEventsCollection PageEvents { get; }

        void Register(PageEventData pageEvent);
    }

    public class PageContext : IPageContext
    {
        public PageItemData Item { get; set; } = new PageItemData();

        public int Duration { get; set; }

        public PageEventsCollection PageEvents { get; } = new PageEventsCollection();

        // Records a page event on this page; its definition tells whether it is a goal and what it is worth.
        public void Register(PageEventData pageEvent)
        {
            var definition = Tracker.MarketingDefinitions.PageEvents[pageEvent.PageEventDefinitionId];
            if (definition != null)
            {
                pageEvent.IsGoal = definition.IsGoal;
                pageEvent.Value = definition.Points;
            }
            PageEvents.Add(pageEvent);
        }
    }

    public class CurrentInteraction
    {
        private readonly List<PageContext> _pages = new List<PageContext>();

        public Guid InteractionId { get; } = Guid.NewGuid();

        public DateTime StartDateTime { get; set; } = DateTime.UtcNow;

        public DateTime EndDateTime { get; set; } = DateTime.UtcNow;

        public string UserAgent { get; set; }

        public string SiteName { get; set; }

        public string Language { get; set; }

        public string Referrer { get; set; }

        public string ReferringSite { get; set; }

        public byte[] Ip { get; set; } = new byte[0];

        public Guid DeviceId { get; set; } = Guid.NewGuid();

        public Guid ChannelId { get; set; }

        public Guid CampaignId { get; set; }

        public WhoIsInformation GeoData { get; } = new WhoIsInformation();

        public WhoIsInformation LocationReference { get; } = new WhoIsInformation();

        public OperatingSystemData OperatingSystem { get; } = new OperatingSystemData();

        public BrowserData BrowserInfo { get; } = new BrowserData();

        public int Value => _pages.Sum(p => p.PageEvents.Sum(e => e.Value));

        public IPageContext CurrentPage => _pages.LastOrDefault();

        public IEnumerable<IPageContext> GetPages() { return _pages; }

        // Host side: the visitor requests a page; the previous page's duration ends here.
        public PageContext NewPage(Guid itemId)
        {
            var now = DateTime.UtcNow;
            var previous = _pages.LastOrDefault();
            if (previous != null)
            {
                previous.Duration = (int)(now - EndDateTime).TotalMilliseconds;
            }
            var page = new PageContext { Item = new PageItemData { Id = itemId } };
            _pages.Add(page);
            EndDateTime = now;
            return page;
        }
    }

    public class ContactManager
    {
        /// <summary>
        /// Adds the contact to xConnect with an anonymous xDB.Tracker identifier only when none is
        /// found, and saves nothing else about it; Sitecore's ContactManager saves the tracked
        /// contact's data to xDB.
        /// </summary>
        public void SaveContactToCollectionDb(Contact contact)
        {
            using (var client = SitecoreXConnectClientConfiguration.GetClient("xconnect/clientconfig"))
            {
                var identifier = contact.ContactId.ToString("N");
                if (client.Get<Sitecore.XConnect.Contact>(new IdentifiedContactReference("xDB.Tracker", identifier), new ContactExpandOptions()) == null)
                {
                    client.AddContact(new Sitecore.XConnect.Contact(new ContactIdentifier("xDB.Tracker", identifier, ContactIdentifierType.Anonymous)));
                    client.Submit();
                }
            }
        }
    }
}

namespace Sitecore.Xdb.Configuration
{
    public static class XdbSettings
    {
        /// <summary>
        /// Stays true unless a caller sets it; in Sitecore these flags come from the Xdb.Enabled
        /// and Xdb.Tracking.Enabled settings.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        public static TrackingSettings Tracking { get; } = new TrackingSettings();
    }

    public class TrackingSettings
    {
        public bool Enabled { get; set; } = true;
    }
}

namespace Sitecore.Analytics.XConnect.DataAccess.Pipelines.ConvertToXConnectEventPipeline
{
    public class ConvertToXConnectEventArgs : Sitecore.Pipelines.PipelineArgs
    {
        public ConvertToXConnectEventArgs(PageEventData pageEventData) { PageEventData = pageEventData; }

        public PageEventData PageEventData { get; }

        public Event Result { get; set; }
    }

    public abstract class ConvertPageEventDataToEventBase
    {
        // The convertToXConnectEvent processor: the first processor that can process the page event creates the event.
        public void Process(ConvertToXConnectEventArgs args)
        {
            if (args.Result == null && CanProcessPageEventData(args.PageEventData))
            {
                args.Result = CreateEvent(args.PageEventData);
            }
        }

        protected abstract bool CanProcessPageEventData(PageEventData pageEventData);

        protected abstract Event CreateEvent(PageEventData pageEventData);
    }
}
