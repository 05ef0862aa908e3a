/*
 * Builds the xConnect model once, the first time Model is read. The model references the standard
 * collection model and adds the MLComponentViewedEvent event type and the MLInformation contact
 * facet under that facet's default key, at model version 10.1.
 */
using Sitecore.ML.Extension.Collection.Model;
using Sitecore.ML.Extension.Event.Model;
using Sitecore.XConnect;
using Sitecore.XConnect.Collection.Model;
using Sitecore.XConnect.Schema;

namespace Sitecore.ML.Extension.XConnect.Model
{
	public class MLXdbModel
	{
		/// <summary>
		/// The static initializer runs once per AppDomain, so every read returns the same XdbModel
		/// instance.
		/// </summary>
		public static XdbModel Model { get; } = BuildModel();

		private static XdbModel BuildModel()
		{
			XdbModelBuilder xdbModelBuilder = new XdbModelBuilder("Sitecore.ML.Extension.XConnect.Model", new XdbModelVersion(10, 1));
			xdbModelBuilder.ReferenceModel(CollectionModel.Model);
			xdbModelBuilder.DefineEventType<MLComponentViewedEvent>(false);
			xdbModelBuilder.DefineFacet<Contact, MLInformation>(MLInformation.DefaultFacetKey);
			return xdbModelBuilder.BuildModel();
		}
	}
}
