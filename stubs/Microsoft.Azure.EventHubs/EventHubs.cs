// Stand-in for Microsoft.Azure.EventHubs (not served by any registry): only the members that
// AzureDataStreamWriter calls, handing the work on to the served Azure.Messaging.EventHubs.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;

namespace Microsoft.Azure.EventHubs
{
    public class EventHubsConnectionStringBuilder
    {
        private readonly string _connectionString;

        public EventHubsConnectionStringBuilder(string connectionString)
        {
            EntityPath = EventHubsConnectionStringProperties.Parse(connectionString).EventHubName;
            _connectionString = string.Join(";", connectionString.Split(';')
                .Where(p => p.Trim().Length > 0 && !p.Trim().StartsWith("EntityPath=")));
        }

        public string EntityPath { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(EntityPath) ? _connectionString : _connectionString + ";EntityPath=" + EntityPath;
        }
    }

    public class EventData
    {
        public EventData(byte[] array)
        {
            Body = array;
            Properties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Body is a byte array here, unlike the library's EventData, whose Body is an
        /// ArraySegment&lt;byte&gt;.
        /// </summary>
        public byte[] Body { get; }

        public IDictionary<string, object> Properties { get; }
    }

    public class EventHubClient
    {
        private readonly EventHubProducerClient _producer;

        private EventHubClient(string connectionString)
        {
            _producer = new EventHubProducerClient(connectionString);
        }

        public static EventHubClient CreateFromConnectionString(string connectionString)
        {
            return new EventHubClient(connectionString);
        }

        public Task SendAsync(EventData eventData, string partitionKey)
        {
            var data = new global::Azure.Messaging.EventHubs.EventData(eventData.Body);
            foreach (var property in eventData.Properties)
            {
                data.Properties[property.Key] = property.Value;
            }
            return _producer.SendAsync(new[] { data }, new SendEventOptions { PartitionKey = partitionKey });
        }

        public Task CloseAsync()
        {
            return _producer.CloseAsync();
        }
    }
}
