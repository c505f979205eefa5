using System.Net.Sockets;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class ACDDNSTests
    {
        [Fact]
        public void GetIpv4ByName_NomResolu_AdresseRendueTelleQuelle_NomInconnuLeve()
        {
            Assert.Equal("127.0.0.1", ACDDNS.GetIpv4ByName("localhost"));
            Assert.Equal("127.0.0.2", ACDDNS.GetIpv4ByName("127.0.0.2"));
            Assert.Throws<SocketException>(() => ACDDNS.GetIpv4ByName("hote-inexistant.invalid"));
        }
    }
}
