namespace BRIDATO.Log
{
    /// <summary>
    /// Métier à l'origine d'une ligne de log
    /// </summary>
    public enum BRIDATOEnumLogMetier
    {
        General,
        SQL,
        Util,
        Exception
    }

    /// <summary>
    /// Classe (nature) d'une ligne de log
    /// </summary>
    public enum BRIDATOEnumLogClasse
    {
        Information,
        General,
        Requete,
        RequeteLecture,
        RequeteEcriture
    }
}
