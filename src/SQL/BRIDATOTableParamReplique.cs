using System;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Opération sur la table <c>PARAM_REPLIQUE</c> de la base de données
    /// </summary>
    internal class BRIDATOTableParamReplique : BRIDATOTable<BRIDATOEnrParamReplique>
    {
        public BRIDATOTableParamReplique(BRIDATOBddCnx bddcnx) : base(bddcnx, false)
        {
            // Table de la réplication : ses propres requêtes ne sont pas journalisées
            _bLogRequeteSiNomade = false;
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(BRIDATOEnrParamReplique);
        }
    }
}
