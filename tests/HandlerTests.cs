/*
 * Runs the tracked-link and dashboard-data .ashx handlers through SitecoreHost.Request and checks
 * the response or the text written to output. The link test starts a visit on Home and checks that
 * a valid click both redirects and registers the clicked goal, while bad queries answer 200 and
 * add no event. The dashboard tests set Context.User.IsAuthenticated before each request.
 */
using System.IO;
using System.Linq;
using Sitecore.Analytics;
using Sitecore.ML.Extension.Example;
using Xunit;

namespace Sitecore.ML.Extension.Tests
{
    public class HandlerTests
    {
        [Fact]
        public void TrackedLinkHandlerRegistersTheClickGoalAndRedirects()
        {
            var host = TestHost.Host;
            host.StartVisit(SitecoreHost.HomeId);

            // The url decodes to the Summer banner's link without its sc_ai_trk flag, and iid is
            // Summer's ID as built in SitecoreHost.AddContent.
            var response = host.Request("/Event/Handler/TrackedLinkHandler.ashx?url=http%3a%2f%2fwww.example.com%2fsummer%3fcampaign%3dsummer&iid={B0000000-0000-0000-0000-000000000012}", new StringWriter());

            Assert.Equal(302, response.StatusCode);
            Assert.Equal("http://www.example.com/summer?campaign=summer", response.RedirectLocation);
            var goal = Tracker.Current.CurrentPage.PageEvents.Single();
            Assert.Equal(Constants.SitecoreAIClickedGoalId, goal.PageEventDefinitionId);
            Assert.True(goal.IsGoal);
            Assert.Equal("b0000000-0000-0000-0000-000000000012", goal.Data);

            // The queries are one with no url, one with a url on another host, and one with the
            // Summer url but Spring's ID. The page is unchanged, so Assert.Single shows that none
            // added a second event.
            foreach (var query in new[] { "iid={B0000000-0000-0000-0000-000000000012}", "url=http%3a%2f%2fx.test%2f&iid={B0000000-0000-0000-0000-000000000012}", "url=http%3a%2f%2fwww.example.com%2fsummer%3fcampaign%3dsummer&iid={B0000000-0000-0000-0000-000000000011}" })
            {
                response = host.Request("/Event/Handler/TrackedLinkHandler.ashx?" + query, new StringWriter());
                Assert.Equal(200, response.StatusCode);
                Assert.Single(Tracker.Current.CurrentPage.PageEvents);
            }
        }

        private static string Dashboard(string query, bool authenticated = true)
        {
            Context.User.IsAuthenticated = authenticated;
            var output = new StringWriter();
            TestHost.Started().Request("/Event/Handler/MLDashboardData.ashx?" + query, output);
            return output.ToString();
        }

        [Fact]
        public void DashboardDataReturnsTheServiceDataForAChartType()
        {
            Assert.Equal("[{\"Date\":\"2026-12-01\",\"Visits\":120},{\"Date\":\"2026-12-02\",\"Visits\":134}]", Dashboard("type=Traffic&componentid=12&start=2026-12-01T00:00:00&end=2026-12-31"));
            Assert.Equal("[]", Dashboard("type=AverageTev"));
        }

        [Theory]
        [InlineData("type=Visits", "invalid request parameter type - Visits")]
        [InlineData("type=Traffic&componentid=abc", "invalid request parameter componentid - abc")]
        [InlineData("type=Traffic&start=2026-12-01T00:00:00.000000Z", "invalid request parameter startDate - 2026-12-01T00:00:00.000000Z")]
        [InlineData("type=Traffic&end=not-a-date", "invalid request parameter endDate")]
        [InlineData("type=Traffic&datasourceid=x", "invalid request parameter datasourceid - x")]
        [InlineData("type=Traffic&foo=1", "unknown request parameter: foo")]
        [InlineData("type=a%22b", "invalid request parameter type - a\\\"b")]
        [InlineData("type=Traffic&componentid=a%22b&%3ci%3e=1", "invalid request parameter componentid - a\\\"b")]
        [InlineData("type=Traffic&%3ci%3e=1", "unknown request parameter: \\u003ci\\u003e")]
        public void DashboardDataRefusesABadRequest(string query, string error)
        {
            Assert.Equal("[{\"message\":{\"type\":\"error\",\"text\":\"Unable to display a chart due to " + error + "\"}}]", Dashboard(query));
        }

        [Fact]
        public void DashboardDataRefusesAnUnauthenticatedUser()
        {
            Assert.Contains("User authentication failed", Dashboard("type=Traffic", false));
        }
    }
}
