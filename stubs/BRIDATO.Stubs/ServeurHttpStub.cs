// Base of the HTTP stand-ins: an HttpListener on 127.0.0.1 on a free port, each request handed to Traiter.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BRIDATO.Stubs
{
    public abstract class ServeurHttpStub : IDisposable
    {
        private readonly HttpListener _ecoute = new HttpListener();

        /// <summary>
        /// Adresse du serveur, par exemple http://127.0.0.1:41234
        /// </summary>
        protected string sAdresse { get; }

        protected ServeurHttpStub()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            sAdresse = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            _ecoute.Prefixes.Add(sAdresse + "/");
            _ecoute.Start();
            new Thread(Ecouter) { IsBackground = true }.Start();
        }

        private void Ecouter()
        {
            while (_ecoute.IsListening)
            {
                HttpListenerContext contexte;
                try { contexte = _ecoute.GetContext(); }
                catch (Exception) { return; }
                Traiter(contexte);
            }
        }

        /// <summary>
        /// Répond à une requête reçue
        /// </summary>
        protected abstract void Traiter(HttpListenerContext contexte);

        public void Dispose()
        {
            _ecoute.Close();
        }
    }
}
