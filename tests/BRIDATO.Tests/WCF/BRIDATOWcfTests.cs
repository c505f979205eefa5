using System;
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
        public ServiceDeTest()
        {
            cnx.mySQlCnx.ChangeDatabase((string)AppDomain.CurrentDomain.GetData("sBase"));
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

    public class BRIDATOWcfTests : IClassFixture<MariaDBFixture>
    {
        private readonly MariaDBFixture bdd;

        public BRIDATOWcfTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
            bdd.Execute(TablesDeTest.Creation + "INSERT INTO CLIENT (CLI_NOM, CLI_VILLE) VALUES ('Alice', 'Lyon'), ('Bob', 'Paris'), ('Carla', 'Lyon');");
        }

        /// <summary>
        /// Héberge le service dans un domaine à part dont le fichier de configuration (celui des tests) donne sServeur
        /// comme réglage BRIDATOWcfServeur. Sous Mono, la première utilisation de System.Web (HttpUtility, par le client
        /// OpenId) remplace la configuration du domaine courant, dont les appSettings deviennent vides.
        /// </summary>
        private void Heberger(string sServeur, Action<IServiceDeTest> test)
        {
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Descendants("add").Single(a => (string)a.Attribute("key") == "BRIDATOWcfServeur").SetAttributeValue("value", sServeur);
            string sFichier = Path.GetTempFileName();
            config.Save(sFichier);
            AppDomain domaine = AppDomain.CreateDomain("Service", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = sFichier });
            try
            {
                domaine.SetData("sBase", bdd.sNomBase);
                var hote = (HoteDeTest)domaine.CreateInstanceAndUnwrap(typeof(HoteDeTest).Assembly.FullName, typeof(HoteDeTest).FullName,
                    false, 0, null, new object[] { typeof(ServiceDeTest), typeof(IServiceDeTest) }, null, null);
                test(HoteDeTest.Client<IServiceDeTest>(hote.sAdresse));
                hote.Dispose();
            }
            finally
            {
                // Pas d'AppDomain.Unload : sous Mono, décharger un domaine qui a hébergé un service fait planter le processus
                File.Delete(sFichier);
            }
        }

        [Fact]
        public void Service_LitUneTableSurSaConnexion()
        {
            Heberger("127.0.0.1", client =>
            {
                Assert.True(client.getConnecte());
                Assert.Equal(new[] { "Carla", "Alice" }, client.getClientsDeLaVille("Lyon"));
            });
        }

        [Fact]
        public void FaultException_ArriveAuClientAvecLeMessage()
        {
            Heberger("127.0.0.1", client =>
            {
                var faute = Assert.Throws<FaultException<BRIDATOErrorException>>(() => client.echoue("Dossier verrouillé"));

                Assert.Equal("Dossier verrouillé", faute.Detail.sMessage);
            });
        }

        [Fact]
        public void BaseInjoignable_LaCreationDuServiceEchoueAvecLeMessageDeLaConnexion()
        {
            Heberger("127.0.0.1:" + HoteDeTest.PortLibre(), client =>
            {
                var faute = Assert.ThrowsAny<FaultException>(() => client.getConnecte());
                Assert.Equal("Connexion impossible, le serveur de base de données est momentanément injoignable.", faute.Message);
            });
        }
    }
}
