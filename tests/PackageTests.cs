/*
 * Checks three behaviours of Package: which change notifications a Status assignment raises, how
 * the status text is shown and counted as installed, and how the Released text becomes a date.
 */
using System;
using System.Collections.Generic;
using RavenUpdater.Model;
using Xunit;

namespace RavenUpdater.Tests
{
    public class PackageTests
    {
        [Fact]
        public void StatusChangeNotifiesWhatTheRowShowsAndTheSameTextNothing()
        {
            var package = new Package { Status = "pending" };
            var raised = new List<string>();
            package.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            package.Status = "pending";
            // Assigning the text the package already holds raises no notification.
            Assert.Empty(raised);

            package.Status = "installed";
            // A real change raises one notification for Status and then one for each value derived
            // from it, in this order.
            Assert.Equal(new[] { "Status", "IsInstalled", "StatusIcon", "StatusUi" }, raised);
        }

        /// <summary>
        /// Any status starting with "installed" counts as installed, but only the bare word is
        /// shown as "reinstall". A null status is shown as null and is not installed.
        /// </summary>
        [Theory]
        [InlineData("installed", "reinstall", true)]
        [InlineData("installed 2", "installed 2", true)]
        [InlineData("click to install", "click to install", false)]
        [InlineData(null, null, false)]
        public void InstalledIsShownAsReinstallAndCountedByPrefix(string status, string shown, bool installed)
        {
            var package = new Package { Status = status };

            Assert.Equal(shown, package.StatusUi);
            Assert.Equal(installed, package.IsInstalled);
        }

        [Fact]
        public void ReleasedDateDropsTheTimeAndBadTextGivesTheEarliestDate()
        {
            Assert.Equal(new DateTime(2015, 3, 4), new Package { Released = "2015-03-04 17:30" }.ReleasedDate);
            // Text that does not parse, and a Released that was never set, both give
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, new Package { Released = "not a date" }.ReleasedDate);
            Assert.Equal(DateTime.MinValue, new Package().ReleasedDate);
        }
    }
}
