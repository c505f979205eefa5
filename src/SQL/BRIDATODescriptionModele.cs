namespace BRIDATO.SQL
{
    /// <summary>
    /// Description du modèle de base : rubriques, index et options de création d'une table
    /// </summary>
    public class BRIDATODescriptionModele
    {
        public class rubrique
        {
            public string nom;
            public string definition;
        }

        public class index
        {
            public string definition;
        }

        public class option
        {
            public string nom;
            public string valeur;
        }
    }
}
