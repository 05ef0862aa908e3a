/*
 * Serializable snapshot of a contact: its xDB id, last modified time, ML facet, interactions cache
 * and a known-contact string.
 */
using Sitecore.ML.Extension.Collection.Model;
using Sitecore.XConnect.Collection.Model.Cache;
using System;

namespace Sitecore.ML.Extension.XConnect
{
	[Serializable]
	public class ContactBrief
	{
		public Guid XdbId { get; set; }

		public DateTime LastModified { get; set; }

		public MLInformation MLFacet { get; set; }

		public InteractionsCache InteractionsCache { get; set; }

		public string KnownContact { get; set; }
	}
}
