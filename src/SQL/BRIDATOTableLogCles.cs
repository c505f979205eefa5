using System;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Opération sur la table <c>LOG_CLES</c> de la base de données
    /// </summary>
    internal class BRIDATOTableLogCles : BRIDATOTable<BRIDATOEnrLogCles>
    {
        public BRIDATOTableLogCles(BRIDATOBddCnx bddcnx) : base(bddcnx, false)
        {
            // Table de la réplication : ses propres requêtes ne sont pas journalisées
            _bLogRequeteSiNomade = false;
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(BRIDATOEnrLogCles);
        }
    }
}
