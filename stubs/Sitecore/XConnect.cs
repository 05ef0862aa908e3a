// Stand-in for Sitecore xConnect (Sitecore.XConnect*.dll, Sitecore.Xdb.Common.Web), which no registry serves. The
// xConnect server is kept in this process: what AddContact + Submit stored, Get finds, with its facets. Only what
// Sitecore.ML.Extension calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.XConnect;
using Sitecore.XConnect.Client;
using Sitecore.XConnect.Collection.Model;
using Sitecore.XConnect.Collection.Model.Cache;
using Sitecore.XConnect.Schema;

namespace Sitecore.XConnect
{
    [Serializable]
    public class Facet
    {
    }

    [Serializable]
    public class Event
    {
        public Event(Guid definitionId, DateTime timestamp)
        {
            DefinitionId = definitionId;
            Timestamp = timestamp;
        }

        public Guid DefinitionId { get; }

        public DateTime Timestamp { get; }
    }

    public class Entity
    {
        public Guid? Id { get; internal set; }

        public DateTime? LastModified { get; internal set; }

        public Dictionary<string, Facet> Facets { get; } = new Dictionary<string, Facet>();
    }

    public class Contact : Entity
    {
        public Contact(params ContactIdentifier[] identifiers) { Identifiers = identifiers.ToList(); }

        public List<ContactIdentifier> Identifiers { get; }
    }

    public class Interaction : Entity
    {
        public T GetFacet<T>(string key) where T : Facet
        {
            return Facets.TryGetValue(key, out var facet) ? (T)facet : null;
        }
    }

    public enum ContactIdentifierType
    {
        Anonymous,
        Known,
    }

    public class ContactIdentifier
    {
        public ContactIdentifier(string source, string identifier, ContactIdentifierType identifierType)
        {
            Source = source;
            Identifier = identifier;
            IdentifierType = identifierType;
        }

        public string Source { get; }

        public string Identifier { get; }

        public ContactIdentifierType IdentifierType { get; }
    }

    public interface IEntityReference<out T> where T : Entity
    {
        bool Matches(Entity entity);
    }

    public class ContactReference : IEntityReference<Contact>
    {
        public ContactReference(Guid id) { Id = id; }

        public Guid Id { get; }

        public bool Matches(Entity entity) { return entity is Contact && entity.Id == Id; }
    }

    public class IdentifiedContactReference : IEntityReference<Contact>
    {
        public IdentifiedContactReference(string source, string identifier)
        {
            Source = source;
            Identifier = identifier;
        }

        public string Source { get; }

        public string Identifier { get; }

        public bool Matches(Entity entity)
        {
            return entity is Contact contact && contact.Identifiers.Any(i => i.Source == Source && i.Identifier == Identifier);
        }
    }

    public class InteractionReference : IEntityReference<Interaction>
    {
        /// <summary>
        /// The contact argument is dropped, so matching uses only the interaction ID.
        /// </summary>
        public InteractionReference(ContactReference contact, Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }

        public bool Matches(Entity entity) { return entity is Interaction && entity.Id == Id; }
    }

    public class ExpandOptions
    {
        /// <summary>
        /// Facet keys are ignored, so Get returns the stored entity with every facet it holds,
        /// whereas xConnect loads only the facets asked for.
        /// </summary>
        public ExpandOptions(params string[] facetKeys) { }
    }

    public class ContactExpandOptions : ExpandOptions
    {
        public ContactExpandOptions(params string[] facetKeys) : base(facetKeys) { }
    }

    public interface IEntityLookupResult<out T>
    {
        T Entity { get; }
    }

    public class XdbExecutionException : Exception
    {
    }

    public interface IXdbContext : IDisposable
    {
        Task<Contact> GetContactAsync(IEntityReference<Contact> reference, ContactExpandOptions expandOptions);
    }
}

namespace Sitecore.XConnect.Client
{
    public class XConnectClient : IXdbContext
    {
        private static readonly List<Entity> _store = new List<Entity>();

        private readonly List<Contact> _added = new List<Contact>();

        private class LookupResult<T> : IEntityLookupResult<T>
        {
            public T Entity { get; set; }
        }

        public T Get<T>(IEntityReference<T> reference, ExpandOptions expandOptions) where T : Entity
        {
            lock (_store) { return (T)_store.FirstOrDefault(reference.Matches); }
        }

        public IReadOnlyCollection<IEntityLookupResult<T>> Get<T>(IEnumerable<IEntityReference<T>> references, ExpandOptions expandOptions) where T : Entity
        {
            return references.Select(r => new LookupResult<T> { Entity = Get(r, expandOptions) }).ToList();
        }

        public Task<IReadOnlyCollection<IEntityLookupResult<T>>> GetAsync<T>(IEnumerable<IEntityReference<T>> references, ExpandOptions expandOptions) where T : Entity
        {
            return Task.FromResult(Get(references, expandOptions));
        }

        public Task<Contact> GetContactAsync(IEntityReference<Contact> reference, ContactExpandOptions expandOptions)
        {
            return Task.FromResult(Get(reference, expandOptions));
        }

        public void AddContact(Contact contact)
        {
            _added.Add(contact);
        }

        /// <summary>
        /// Submit stores each added contact without checking identifiers, so two contacts with the
        /// same identifier are both stored; xConnect rejects an identifier already in use, and
        /// Submit throws.
        /// </summary>
        public void Submit()
        {
            lock (_store)
            {
                foreach (var contact in _added)
                {
                    contact.Id = contact.Id ?? Guid.NewGuid();
                    contact.LastModified = DateTime.UtcNow;
                    _store.Add(contact);
                }
            }
            _added.Clear();
        }

        public void Dispose()
        {
        }
    }
}

namespace Sitecore.XConnect.Client.Configuration
{
    public static class SitecoreXConnectClientConfiguration
    {
        /// <summary>
        /// The connection string name is ignored, and each call gives a new client over the same
        /// static in-process store; Sitecore reads the named connection from configuration.
        /// </summary>
        public static XConnectClient GetClient(string connectionStringName)
        {
            return new XConnectClient();
        }
    }
}

namespace Sitecore.XConnect.Collection.Model
{
    public class IpInfo : Facet
    {
        public const string DefaultFacetKey = "IpInfo";

        public string BusinessName { get; set; }
    }

    public class WebVisit : Facet
    {
        public const string DefaultFacetKey = "WebVisit";
    }

    public static class CollectionModel
    {
        public static XdbModel Model { get; } = BuildModel();

        private static XdbModel BuildModel()
        {
            var builder = new XdbModelBuilder("Sitecore.XConnect.Collection.Model", new XdbModelVersion(10, 0));
            builder.DefineFacet<Interaction, IpInfo>(IpInfo.DefaultFacetKey);
            builder.DefineFacet<Interaction, WebVisit>(WebVisit.DefaultFacetKey);
            builder.DefineFacet<Contact, InteractionsCache>(InteractionsCache.DefaultFacetKey);
            return builder.BuildModel();
        }
    }
}

namespace Sitecore.XConnect.Collection.Model.Cache
{
    [Serializable]
    public class InteractionsCache : Facet
    {
        public const string DefaultFacetKey = "InteractionsCache";
    }
}

namespace Sitecore.XConnect.Schema
{
    public class XdbModelVersion
    {
        public XdbModelVersion(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; }

        public int Minor { get; }

        public override string ToString() { return Major + "." + Minor; }
    }

    public class XdbModel
    {
        internal XdbModel(string name, XdbModelVersion version) { Name = name; Version = version; }

        public string Name { get; }

        public XdbModelVersion Version { get; }

        public List<XdbModel> ReferencedModels { get; } = new List<XdbModel>();

        public List<Type> EventTypes { get; } = new List<Type>();

        public Dictionary<string, Type> Facets { get; } = new Dictionary<string, Type>();
    }

    public class XdbModelBuilder
    {
        private readonly XdbModel _model;

        public XdbModelBuilder(string name, XdbModelVersion version) { _model = new XdbModel(name, version); }

        public void ReferenceModel(XdbModel model) { _model.ReferencedModels.Add(model); }

        public void DefineEventType<T>(bool absolute) where T : Event { _model.EventTypes.Add(typeof(T)); }

        public void DefineFacet<TEntity, TFacet>(string facetKey) where TEntity : Entity where TFacet : Facet
        {
            _model.Facets.Add(facetKey, typeof(TFacet));
        }

        public XdbModel BuildModel() { return _model; }
    }
}

namespace Sitecore.Xdb.Common.Web
{
    public interface IXdbContextFactory
    {
        IXdbContext Create();
    }

    public class DefaultXdbContextFactory : IXdbContextFactory
    {
        public IXdbContext Create() { return new XConnectClient(); }
    }
}

namespace Sitecore.Xdb.Common.Web.Synchronous
{
    public static class SynchronousExtensions
    {
        public static T SuspendContextLock<T>(Func<Task<T>> taskFactory)
        {
            return Task.Run(taskFactory).GetAwaiter().GetResult();
        }
    }
}
