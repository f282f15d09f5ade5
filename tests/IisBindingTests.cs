/*
 * Checks that HttpSysKey turns IIS binding info "ip:port:host" into an HTTP.sys key: with SslFlags
 * 1 it gives host:port, otherwise ip:port, where * becomes 0.0.0.0.
 */
using Xunit;

namespace GarlaZa.Tests
{
    public class IisBindingTests
    {
        [Theory]
        [InlineData("*:443:www.example.test", 1, "www.example.test:443")]
        [InlineData("*:8443:", 0, "0.0.0.0:8443")]
        [InlineData("10.1.2.3:443:", 0, "10.1.2.3:443")]
        public void HttpSysKeyMatchesTheHttpSysBindingKey(string info, int sslFlags, string key)
        {
            Assert.Equal(key, new IisBinding { Info = info, SslFlags = sslFlags }.HttpSysKey);
        }
    }
}
