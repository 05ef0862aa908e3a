/*
 * Serializable bag of per-session state. It holds string-keyed maps of test cells, scores, CTW
 * values, random picks, resolved variations, variation lists, item names and links per item, plus
 * load statuses keyed by int and the contact's id and brief. The constructor creates every
 * dictionary empty, so callers can add to or look up in any of them without a null check.
 */
using Sitecore.ML.Extension.XConnect;
using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension
{
	[Serializable]
	public class MLSession
	{
		public Dictionary<string, TestCell> TestCellMap { get; set; }

		public Dictionary<string, ItemScore> Score { get; set; }

		public Dictionary<string, string> CTW { get; set; }

		public Dictionary<string, ItemScore> Random { get; set; }

		public Dictionary<int, ScoreLoadStatus> LoadStatus { get; set; }

		public string ContactId { get; set; }

		public ContactBrief ContactBrief { get; set; }

		public Dictionary<string, bool> ResolvedMLVariation { get; set; }

		public Dictionary<string, IEnumerable<string>> Variations { get; set; }

		public Dictionary<string, string> ItemNames { get; set; }

		public Dictionary<string, HashSet<string>> LinksInItem { get; set; }

		public MLSession()
		{
			TestCellMap = new Dictionary<string, TestCell>();
			Score = new Dictionary<string, ItemScore>();
			CTW = new Dictionary<string, string>();
			Random = new Dictionary<string, ItemScore>();
			LoadStatus = new Dictionary<int, ScoreLoadStatus>();
			// ContactId starts as an empty string rather than null.
			ContactId = "";
			// ContactBrief is the only member left null, so readers have to check it before use.
			ContactBrief = null;
			ResolvedMLVariation = new Dictionary<string, bool>();
			Variations = new Dictionary<string, IEnumerable<string>>();
			ItemNames = new Dictionary<string, string>();
			LinksInItem = new Dictionary<string, HashSet<string>>();
		}
	}
}
