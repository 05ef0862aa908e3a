/*
 * Serializable pair of a test id and a cell number, whose ToString gives, for example,
 * "TestId=3,CellNumber=1".
 */
using System;

namespace Sitecore.ML.Extension
{
	[Serializable]
	public class TestCell
	{
		public int TestId { get; set; }

		public int CellNumber { get; set; }

		public override string ToString()
		{
			return "TestId=" + TestId.ToString() + ",CellNumber=" + CellNumber.ToString();
		}
	}
}
