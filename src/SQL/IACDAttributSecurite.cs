namespace BRIDATO.SQL
{
    /// <summary>
    /// Attribut de sécurité posé sur une classe table : ajoute ses jointures et sa condition aux requêtes de la table
    /// </summary>
    public interface IACDAttributSecurite
    {
        string getJointureSecurite(BRIDATOBddCnx cnx, BRIDATOAttributTableBdd shema);
        string getWhereSecurite(BRIDATOBddCnx cnx, BRIDATOAttributTableBdd shema);
        string[] getTablesJointureSecurite(BRIDATOBddCnx cnx);
    }
}
