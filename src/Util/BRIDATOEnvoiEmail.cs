namespace BRIDATO
{
    /// <summary>
    /// Modèles d'un email à envoyer ou lu depuis un fichier EML
    /// </summary>
    public static class BRIDATOEnvoiEmail
    {
        public class BRIDATOParamEmail
        {
            public string expediteur;
            public string[] destinataires;
            public string[] CC;
            public string[] CCi;
            public string sujet;
            public string body;
            public string bodyHTML;
            public string dateEnvoi;
            public BRIDATOPieceJointe[] piecesJointes;
        }

        public class BRIDATOPieceJointe
        {
            /// <summary>
            /// Nom de la pièce jointe dans l'email
            /// </summary>
            public string nom;

            /// <summary>
            /// Chemin du fichier sur le disque
            /// </summary>
            public string fichier;
        }
    }
}
