/*
 * Maps a record to the LOG_CLES table, binding each field to a column by attribute and pairing it
 * with BRIDATOTableLogCles.
 */
using BRIDATO.Util;
using System;

namespace BRIDATO.SQL
{
    [BRIDATOAttributTableBdd("LOG_CLES", false, true)]
    internal class BRIDATOEnrLogCles : BRIDATOEnr
    {
        [BRIDATOAttributRubriqueBdd("LOGCLES_ID", true, null, true, false, 0, 0)]
        long private_idId;

        /// <summary>
        /// Bound to LOG_ID, the column name of BRIDATOEnrLog's key field.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("LOG_ID", false, null, true, false, 0, 0)]
        public long idLog;

        [BRIDATOAttributRubriqueBdd("LOGCLES_PRIMARY_VAL", false, null, true, false, 0, 0)]
        public string sPrimaryVal;

        /// <summary>
        /// These three column names are the ones BRIDATOEnrParamReplique searches for in
        /// sRubriquesFiltre.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("COL_CODE", false, null, true, false, 0, 0)]
        public string sColCode;

        [BRIDATOAttributRubriqueBdd("ADR_ID", false, null, true, false, 0, 0)]
        public long idAdr;

        [BRIDATOAttributRubriqueBdd("EXO_CODE", false, null, true, false, 0, 0)]
        public string sExoCode;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(BRIDATOTableLogCles);
        }
    }
}
