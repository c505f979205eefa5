using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BRIDATO.Tests.Util
{
    /// <summary>
    /// Petit serveur HTTP des tests sur 127.0.0.1 (port libre pris à l'exécution) : chaque requête, avec son corps,
    /// est passée au traitement qui donne le statut et le corps de la réponse
    /// </summary>
    internal sealed class ServeurHttpTest : IDisposable
    {
        private readonly HttpListener ecoute = new HttpListener();
        private readonly Task boucle;

        public string Url { get; }

        public ServeurHttpTest(Func<HttpListenerRequest, byte[], (int statut, byte[] corps)> traitement)
        {
            Url = $"http://127.0.0.1:{PortLibre()}/";
            ecoute.Prefixes.Add(Url);
            ecoute.Start();
            boucle = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext contexte;
                    try
                    {
                        contexte = await ecoute.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // serveur arrêté
                    }

                    try
                    {
                        var corpsRequete = new MemoryStream();
                        contexte.Request.InputStream.CopyTo(corpsRequete);
                        var (statut, corps) = traitement(contexte.Request, corpsRequete.ToArray());
                        contexte.Response.StatusCode = statut;
                        contexte.Response.ContentLength64 = corps.Length;
                        contexte.Response.OutputStream.Write(corps, 0, corps.Length);
                        contexte.Response.Close();
                    }
                    catch (Exception)
                    {
                        // client parti en cours de réponse
                    }
                }
            });
        }

        /// <summary>
        /// Un port de 127.0.0.1 libre à cet instant
        /// </summary>
        public static int PortLibre()
        {
            var ecouteTcp = new TcpListener(IPAddress.Loopback, 0);
            ecouteTcp.Start();
            int port = ((IPEndPoint)ecouteTcp.LocalEndpoint).Port;
            ecouteTcp.Stop();
            return port;
        }

        public void Dispose()
        {
            ecoute.Close();
            boucle.Wait();
        }
    }
}
