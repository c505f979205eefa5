using System.Net.Sockets;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class ACDDNSTests
    {
        [Fact]
        public void GetIpv4ByName_NomResolu_AdresseRendueTelleQuelle_NomInconnuLeve()
        {
            // A name resolves to its IPv4, and an address comes back unchanged.
            Assert.Equal("127.0.0.1", ACDDNS.GetIpv4ByName("localhost"));
            Assert.Equal("127.0.0.2", ACDDNS.GetIpv4ByName("127.0.0.2"));
            // The reserved .invalid domain never resolves.
            Assert.Throws<SocketException>(() => ACDDNS.GetIpv4ByName("hote-inexistant.invalid"));
        }

        [Fact]
        public void Connect_NomDHote_ResoluParACDDNS()
        {
            BRIDATOBddMySQLCnx cnx = new BRIDATOBddMySQLCnx();

            // Needs a local server holding modele_acdpaie. ipserveur keeps the resolved IPv4, not
            // the host name.
            Assert.True(cnx.Connect("root", "", "localhost:3306", "modele_acdpaie"));
            Assert.Equal("127.0.0.1", cnx.ipserveur);
            cnx.Deconnect();
        }
    }
}
