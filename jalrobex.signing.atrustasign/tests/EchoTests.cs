/*
 * Checks that an atrustasign built with an empty configuration echoes a message both by the plain
 * call and through BeginEcho/EndEcho.
 */
using System.Collections.Generic;
using Xunit;

namespace jalrobex.signing.tests
{
    public class EchoTests
    {
        [Fact]
        public void EchoReturnsTheMessagePlainAndThroughBeginEnd()
        {
            using (var unit = new atrustasign(new Dictionary<string, object>()))
            {
                Assert.Equal("hello", unit.Echo("hello"));
                Assert.Equal("async hello", unit.EndEcho(unit.BeginEcho("async hello", null, null)));
            }
        }
    }
}
