/*
 * Checks that the ConnectionType members, taken in Enum.GetValues order (sorted by value), show
 * exactly these four Description texts.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MobileInventoryCSLibrary.ZebraLabelPrinter;
using Xunit;

namespace MobileInventoryCSLibrary.Tests
{
    public class ConnectionTypeTests
    {
        [Fact]
        public void EachMemberShowsItsDescriptionText()
        {
            // Single fails the test if a member has no DescriptionAttribute or more than one.
            var shown = Enum.GetValues(typeof(ConnectionType)).Cast<ConnectionType>()
                .Select(t => ((DescriptionAttribute)typeof(ConnectionType).GetField(t.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), false).Single()).Description);

            Assert.Equal(new[] { "Network", "USB", "USB Direct", "Bluetooth" }, shown);
        }
    }
}
