/*
 * Serializable holder of a string-keyed TestCell map that the constructor creates empty.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension
{
	[Serializable]
	public class SessionTests
	{
		public Dictionary<string, TestCell> Tests { get; set; }

		public SessionTests()
		{
			Tests = new Dictionary<string, TestCell>();
		}
	}
}
