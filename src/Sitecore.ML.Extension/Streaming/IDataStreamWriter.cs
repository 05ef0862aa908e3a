/*
 * Asynchronous contract for sending an object's changes under an id and a partition sub-key.
 */
namespace Sitecore.ML.Extension.Streaming
{
	using System.Threading.Tasks;

	internal interface IDataStreamWriter
	{
		Task SendAsync(string id, object changes, string partitionSubKey);
	}
}
