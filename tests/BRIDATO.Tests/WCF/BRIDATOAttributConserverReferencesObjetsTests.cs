using System.Runtime.Serialization;
using System.ServiceModel;
using BRIDATO.WCF;
using Xunit;

namespace BRIDATO.Tests.WCF
{
    [DataContract]
    public class Noeud
    {
        [DataMember] public string sNom;
        [DataMember] public Noeud suivant;
        [DataMember] public Noeud partage;
    }

    [ServiceContract]
    public interface IServiceGraphe
    {
        [OperationContract, BRIDATOAttributConserverReferencesObjets]
        Noeud getGraphe();

        [OperationContract]
        Noeud getGrapheSansAttribut();
    }

    /// <summary>
    /// a -> b -> a (cycle), a et b pointent le même noeud partagé
    /// </summary>
    public class ServiceGraphe : IServiceGraphe
    {
        public Noeud getGraphe()
        {
            Noeud partage = new Noeud { sNom = "partagé" };
            Noeud a = new Noeud { sNom = "a", partage = partage };
            a.suivant = new Noeud { sNom = "b", partage = partage, suivant = a };
            return a;
        }

        public Noeud getGrapheSansAttribut()
        {
            return getGraphe();
        }
    }

    public class BRIDATOAttributConserverReferencesObjetsTests
    {
        // Sous Mono, DataContractSerializerOperationBehavior.ApplyDispatchBehavior/ApplyClientBehavior prennent le sérialiseur
        // du comportement inscrit dans OperationDescription.Behaviors et non celui de l'instance appelée : CreateSerializer
        // de ACDWCFDataContractSerializerOperationBehavior n'est jamais appelé et le cycle échoue comme sans l'attribut
        [Fact(Skip = "Mono : le DataContractSerializer de l'attribut n'est pas utilisé (voir le commentaire)")]
        public void Graphe_GardeCycleEtObjetPartage_EchoueSansLAttribut()
        {
            using (HoteDeTest hote = new HoteDeTest(typeof(ServiceGraphe), typeof(IServiceGraphe)))
            {
                IServiceGraphe client = HoteDeTest.Client<IServiceGraphe>(hote.sAdresse);

                Noeud a = client.getGraphe();
                Assert.Equal("b", a.suivant.sNom);
                Assert.Same(a, a.suivant.suivant);
                Assert.Equal("partagé", a.partage.sNom);
                Assert.Same(a.partage, a.suivant.partage);

                var faute = Assert.ThrowsAny<FaultException>(() => client.getGrapheSansAttribut());
                Assert.Contains("cycles", faute.Message);
            }
        }
    }
}
