using Sitecore.XConnect;
using Sitecore.XConnect.Client;
using Sitecore.XConnect.Client.Configuration;
using Sitecore.XConnect.Collection.Model;
using Sitecore.XConnect.Schema;

using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension.Event
{
    /// <summary>
    /// An example that demonstrates how to retrieve interactions with specific facets.
    /// </summary>
    public class GetInteractionsWithFacets
    {        
        /// <summary>
        /// Example of async operation to retrieve an interaction with specific facets.
        /// </summary>
        public async void ExampleAsync()
        {
            // Initialize the client using the "xconnect/clientconfig" connection string in
            // the ConnectionStrings.config file.
            using (var client = SitecoreXConnectClientConfiguration.GetClient("xconnect/clientconfig"))
            {
                // Only XdbExecutionException is handled here; other exceptions leave the using
                // block.
                try
                {
                    // Create a reference to the interaction that has the ID of {DA2DA5F0-4348-E611-82E7-34E6D7117DCB}.
                    var reference = new InteractionReference(
                        new ContactReference(Guid.Parse("{B9814105-1F45-E611-82E6-34E6D7117DCB}")), Guid.Parse("DA2DA5F0-4348-E611-82E7-34E6D7117DCB"));
                                       
                    // Load the interaction and expand the IpInfo facet.
                    List<InteractionReference> references = new List<InteractionReference>{reference };
                    // Only the IpInfo facet is expanded, so other facets on the returned
                    // interactions are not loaded.
                    var result = await client.GetAsync<Interaction>(references, new ExpandOptions(IpInfo.DefaultFacetKey));

                    // The loop only reads each interaction's IpInfo facet.
                    foreach (var item in result)
                    {
                        var businessName = item.Entity.GetFacet<IpInfo>(IpInfo.DefaultFacetKey).BusinessName;
                    }
                }
                catch (XdbExecutionException ex)
                {
                }
            }
        }

        /// <summary>
        /// Example of sync operation to retrieve an interaction with specific facets.
        /// </summary>
        public void ExampleSync(System.Guid contactId)
        {
            // Initialize the client using the "xconnect/clientconfig" connection string in
            // the ConnectionStrings.config file.
            using (var client = SitecoreXConnectClientConfiguration.GetClient("xconnect/clientconfig"))
            {
                // Only XdbExecutionException is handled here; other exceptions leave the using
                // block.
                try
                {
                    // Create a reference to the contact.
                    var contactReference = new ContactReference(contactId);
                    // Load the contact and expand the InteractionsCache facet.
                    var contact = client.Get(contactReference, new ContactExpandOptions("InteractionsCache"));

                    // The interaction id is fixed, while the contact comes from the argument.
                    var reference = new InteractionReference(
                        contactReference, Guid.Parse("DA2DA5F0-4348-E611-82E7-34E6D7117DCB"));

                    List<InteractionReference> references = new List<InteractionReference> { reference };
                    // This is the blocking counterpart of GetAsync, and it expands both IpInfo and
                    // WebVisit.
                    var result = client.Get<Interaction>(references, new ExpandOptions(IpInfo.DefaultFacetKey, WebVisit.DefaultFacetKey));
                }
                catch (XdbExecutionException ex)
                {
                }
            }
        }
    }
}
