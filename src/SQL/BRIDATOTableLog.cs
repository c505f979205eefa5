using System;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Opération sur la table <c>LOG</c> de la base de données
    /// </summary>
    public class BRIDATOTableLog : BRIDATOTable<BRIDATOEnrLog>
    {
        public BRIDATOTableLog(BRIDATOBddCnx bddcnx) : base(bddcnx, false)
        {
            // Table de la réplication : ses propres requêtes ne sont pas journalisées
            _bLogRequeteSiNomade = false;
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(BRIDATOEnrLog);
        }
    }
}
