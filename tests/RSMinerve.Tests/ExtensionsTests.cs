using System;
using RSMinerve.Base;
using Xunit;

namespace RSMinerve.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void InvariantStringsRoundTrip()
        {
            Assert.Equal(1.5, (1.5).ToInvariantString().DoubleFromInvariantString());
            var d = new DateTime(2020, 3, 4, 5, 6, 7);
            Assert.Equal(d, d.ToInvariantString().DateFromInvariantString());
        }
    }
}
