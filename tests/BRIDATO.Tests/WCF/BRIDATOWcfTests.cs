using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using BRIDATO.Tests.SQL;
using BRIDATO.Util;
using BRIDATO.WCF;
using Xunit;

namespace BRIDATO.Tests.WCF
{
    [ServiceContract]
    public interface IServiceDeTest
    {
        [OperationContract]
        bool getConnecte();

        [OperationContract]
        string[] getClientsDeLaVille(string sVille);

        [OperationContract, FaultContract(typeof(BRIDATOErrorException))]
        void echoue(string sMessage);
    }

    /// <summary>
    /// Service d'un appelant, créé par l'hôte à chaque appel ; passe sur la base de test quand elle est donnée
    /// </summary>
    public class ServiceDeTest : BRIDATOWcf, IServiceDeTest, IDisposable
    {
        public static string sBase;

        public ServiceDeTest()
        {
            if (sBase != null)
            {
                cnx.mySQlCnx.ChangeDatabase(sBase);
            }
        }

        public bool getConnecte()
        {
            return bConnecte;
        }

        public string[] getClientsDeLaVille(string sVille)
        {
            return new ClientTable(cnx).getClientsDeLaVille(sVille).Select(a => a.sNom).ToArray();
        }

        public void echoue(string sMessage)
        {
            new BRIDATOException(sMessage).exception.faultException();
        }

        public void Dispose()
        {
            cnx.Deconnect();
        }
    }

    public class BRIDATOWcfTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly HoteDeTest hote;
        private readonly IServiceDeTest client;

        public BRIDATOWcfTests(MariaDBFixture bdd)
        {
            // app.config des tests : BRIDATOWcf se connecte à 127.0.0.1, jamais à l'adresse écrite dans le code
            Assert.Equal("127.0.0.1", ConfigurationManager.AppSettings["BRIDATOWcfServeur"]);
            bdd.Execute(TablesDeTest.Creation + "INSERT INTO CLIENT (CLI_NOM, CLI_VILLE) VALUES ('Alice', 'Lyon'), ('Bob', 'Paris'), ('Carla', 'Lyon');");
            ServiceDeTest.sBase = bdd.sNomBase;
            hote = new HoteDeTest(typeof(ServiceDeTest), typeof(IServiceDeTest));
            client = HoteDeTest.Client<IServiceDeTest>(hote.sAdresse);
        }

        public void Dispose()
        {
            hote.Dispose();
        }

        [Fact]
        public void Service_LitUneTableSurSaConnexion()
        {
            Assert.True(client.getConnecte());
            Assert.Equal(new[] { "Carla", "Alice" }, client.getClientsDeLaVille("Lyon"));
        }

        [Fact]
        public void FaultException_ArriveAuClientAvecLeMessage()
        {
            var faute = Assert.Throws<FaultException<BRIDATOErrorException>>(() => client.echoue("Dossier verrouillé"));

            Assert.Equal("Dossier verrouillé", faute.Detail.sMessage);
        }

        [Fact]
        public void BaseInjoignable_LaCreationDuServiceEchoueAvecLeMessageDeLaConnexion()
        {
            // Le réglage est lu dans le fichier de configuration du domaine : un domaine à part dont le fichier
            // pointe vers un port fermé héberge le service
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Descendants("add").Single(a => (string)a.Attribute("key") == "BRIDATOWcfServeur")
                .SetAttributeValue("value", "127.0.0.1:" + HoteDeTest.PortLibre());
            string sFichier = Path.GetTempFileName();
            config.Save(sFichier);
            AppDomain domaine = AppDomain.CreateDomain("SansBase", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = sFichier });
            try
            {
                var hoteSansBase = (HoteDeTest)domaine.CreateInstanceAndUnwrap(typeof(HoteDeTest).Assembly.FullName, typeof(HoteDeTest).FullName,
                    false, 0, null, new object[] { typeof(ServiceDeTest), typeof(IServiceDeTest) }, null, null);

                var faute = Assert.ThrowsAny<FaultException>(() => HoteDeTest.Client<IServiceDeTest>(hoteSansBase.sAdresse).getConnecte());
                Assert.Equal("Connexion impossible, le serveur de base de données est momentanément injoignable.", faute.Message);
                hoteSansBase.Dispose();
            }
            finally
            {
                AppDomain.Unload(domaine);
                File.Delete(sFichier);
            }
        }
    }
}
