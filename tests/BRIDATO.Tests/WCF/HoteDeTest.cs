using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace BRIDATO.Tests.WCF
{
    /// <summary>
    /// Hôte WCF d'un service sur 127.0.0.1 (port libre, BasicHttpBinding) ; MarshalByRefObject pour être créé dans un autre domaine
    /// </summary>
    public class HoteDeTest : MarshalByRefObject, IDisposable
    {
        private readonly ServiceHost hote;
        public string sAdresse { get; }

        public HoteDeTest(Type typeService, Type typeContrat)
        {
            sAdresse = "http://127.0.0.1:" + PortLibre() + "/" + typeService.Name;
            hote = new ServiceHost(typeService, new Uri(sAdresse));
            hote.AddServiceEndpoint(typeContrat, new BasicHttpBinding(), "");
            ServiceDebugBehavior debogage = hote.Description.Behaviors.Find<ServiceDebugBehavior>();
            debogage.IncludeExceptionDetailInFaults = true;
            // Sous Mono, la page d'aide passe par un écouteur de transactions qui laisse une transaction ambiante
            // sur le fil qui ouvre l'hôte (MySqlConnector y échoue ensuite) : on s'en passe
            debogage.HttpHelpPageEnabled = false;
            hote.Open();
        }

        public static int PortLibre()
        {
            TcpListener ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int iPort = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();
            return iPort;
        }

        public static T Client<T>(string sAdresse)
        {
            return new ChannelFactory<T>(new BasicHttpBinding(), new EndpointAddress(sAdresse)).CreateChannel();
        }

        public void Dispose()
        {
            hote.Close();
        }
    }
}
