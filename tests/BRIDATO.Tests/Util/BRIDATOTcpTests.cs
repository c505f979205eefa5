/*
 * Checks ServeurEstJoignable against a loopback listener. It must return true while the listener
 * runs and false once it is stopped. Port 0 lets the system choose a free port, which is read back
 * from LocalEndpoint.
 */
using BRIDATO.Util;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOTcpTests
    {
        [Fact]
        public void PortEnEcoute_EstJoignable_PortFerme_NeLEstPas()
        {
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;

            Assert.True(BRIDATOTcp.ServeurEstJoignable("127.0.0.1", port, 20000));

            ecoute.Stop();
            Assert.False(BRIDATOTcp.ServeurEstJoignable("127.0.0.1", port, 20000));
        }
    }
}
