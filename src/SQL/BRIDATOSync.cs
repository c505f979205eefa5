namespace BRIDATO.SQL
{
    /// <summary>
    /// Journalisation des requêtes pour la réplication des nomades
    /// </summary>
    internal class BRIDATOSync
    {
        public enum BRIDATOSyncTypeRq
        {
            REQ_INSERT,
            REQ_UPDATE,
            REQ_DELETE
        }

        private readonly BRIDATOBddCnx cnx;

        public BRIDATOSync(BRIDATOBddCnx cnx)
        {
            this.cnx = cnx;
        }

        /// <summary>
        /// Journalise la requête d'un enregistrement (ne fait rien encore)
        /// </summary>
        public void Sync(string sRequete, BRIDATOSyncTypeRq typeRq, BRIDATOEnr enregistrement)
        {
        }

        /// <summary>
        /// Journalise la requête d'un blob (ne fait rien encore)
        /// </summary>
        public void SyncBlob(string sRequete, BRIDATOSyncTypeRq typeRq, BRIDATOAttributTableBdd shema, object clePrimaire)
        {
        }
    }
}
