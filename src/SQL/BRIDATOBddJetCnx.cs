namespace BRIDATO.SQL
{
    /// <summary>
    /// Connexion à une base Jet (Access) ; les tables n'en testent que le type, aucun driver ne la gère
    /// </summary>
    public abstract class BRIDATOBddJetCnx : BRIDATOBddCnx
    {
    }
}
