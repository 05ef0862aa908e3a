/*
 * Data shape for one telemetry record. It holds an event name, an EventProperty block with
 * timestamp, tenant, host, contact, severity, exception name, message, unique code and cell
 * number, and an optional list of metrics.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension.Telemetry
{
	public class TelemetryItem
	{
		public string EventName { get; set; }

		public EventProperty EventProperty { get; set; }

		/// <summary>
		/// Metrics is not created by default and stays null unless it is assigned.
		/// </summary>
		public List<Metric> Metrics { get; set; }
	}
	public class EventProperty
	{
		public DateTime Timestamp { get; set; }

		public string TenantId { get; set; }

		public string Host { get; set; }

		public string ContactId { get; set; }

		public string Severity { get; set; }

		public string ExceptionName { get; set; }

		public string Message { get; set; }

		public string UniqueCode { get; set; }

		public string CellNumber { get; set; }
	}
	/// <summary>
	/// Value is kept as a string, and Type names how to read it, using one of the four constants.
	/// </summary>
	public class Metric
	{
		public const string Integer = "integer";

		public const string Double = "double";

		public const string Bool = "bool";

		public const string String = "string";

		public string Name { get; set; }

		public string Value { get; set; }

		public string Type { get; set; }
	}
}
