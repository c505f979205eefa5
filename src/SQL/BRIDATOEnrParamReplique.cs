/*
 * Maps a record to the PARAM_REPLIQUE table and derives three flags from the text stored in its
 * PARAMREP_RUBRIQUE column.
 */
using BRIDATO.Util;
using System;

namespace BRIDATO.SQL
{
    [BRIDATOAttributTableBdd("PARAM_REPLIQUE", false, false)]
    internal class BRIDATOEnrParamReplique : BRIDATOEnr
    {
        [BRIDATOAttributRubriqueBdd("PARAMREP_TABLE", true, null, true, false, 0, 0)]
        public string sTable;
              
        /// <summary>
        /// Holds the column names tested by the three flag properties below.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("PARAMREP_RUBRIQUE", false, null, true, false, 0, 0)]
        public string sRubriquesFiltre;
        
        [BRIDATOAttributRubriqueBdd("PARAMREP_RUBRIQUELIAISON", false, null, true, false, 0, 0)]
        public string sRubriquesLiée;

        [BRIDATOAttributRubriqueBdd("PARAMREP_TABLEMAITRE", false, null, true, false, 0, 0)]
        public string sTableMaitre;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(BRIDATOTableParamReplique);
        }

        /// <summary>
        /// Each flag is a case-sensitive substring test on sRubriquesFiltre, which must not be
        /// null; for "ADR_ID,COL_CODE", bAdrId and bColCode are true and bExoCode is false.
        /// </summary>
        public bool bAdrId
        {
            get
            {
                return sRubriquesFiltre.Contains("ADR_ID");
            }
        }

        public bool bExoCode
        {
            get
            {
                return sRubriquesFiltre.Contains("EXO_CODE");
            }
        }

        public bool bColCode
        {
            get
            {
                return sRubriquesFiltre.Contains("COL_CODE");
            }
        }
    }
}
