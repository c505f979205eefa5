using BRIDATO.Util;
using System;



namespace BRIDATO.SQL
{
    /// <summary>
    /// Enregistrement de la table <c>DESCRIPTION</c> permettant de lire les données des enregistrements de la table <c>DESCRIPTION</c>
    /// </summary>
    [BRIDATOAttributTableBdd("DESCRIPTION", false, true)]
    public class BRIDATOEnrDescription : BRIDATOEnr
    {
        /// <summary>
        /// Identifiant de table DESC_ID
        /// </summary>
        [BRIDATOAttributRubriqueBdd("DESC_ID", true, null, true, false, 0, 0)]
        public long idId;

        /// <summary>
        /// Parameterless constructor kept for the table layer, which creates records from their
        /// type.
        /// </summary>
        public BRIDATOEnrDescription()
        {
        }

        /// <summary>
        /// Méthode permettant de savoir quel est le type generique du l'enregistrement. Elle est a adapté dans chaque classe enfant 
        /// </summary>
        /// <returns>Type d'une table</returns> 
        public override Type getTypeBRIDATOTable()
        {
            // Ties this record type to its table class, so the generic table layer can move from a
            // row to the operations on it.
            return typeof(BRIDATOTableDescription);
        }
    }
}
