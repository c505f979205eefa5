namespace BRIDATO.Util
{
    /// <summary>
    /// Sécurité de la connexion au serveur SMTP (la valeur entière est aussi transmise par les appelants)
    /// </summary>
    public enum BRIDATOEmailEnumSecurite
    {
        Aucune = 0,
        SSLTLS = 1,
        TLS = 2,
        OpenId = 3
    }
}
