/*
 * Maps a record to the LOG table named in its class attribute: each field is bound to a column by
 * its attribute, and getTypeBRIDATOTable returns BRIDATOTableLog as the table type paired with
 * this record.
 */
using BRIDATO.Util;
using System;

namespace BRIDATO.SQL
{
    [BRIDATOAttributTableBdd("LOG", false, true)]
    public class BRIDATOEnrLog : BRIDATOEnr
    {

        [BRIDATOAttributRubriqueBdd("LOG_ID",true,null,true,false,0,0)]
        public long idId;

        [BRIDATOAttributRubriqueBdd("REP_ID", false, null, true, false, 0, 0)]
        public long idRep;

        [BRIDATOAttributRubriqueBdd("LOG_TABLE", false, null, true, false, 0, 0)]
        public string sTable;

        [BRIDATOAttributRubriqueBdd("LOG_I_TYPEREQ", false, null, true, false, 0, 0)]
        public int iTypereq;

        /// <summary>
        /// Date and time sit in two separate string columns, LOG_DATE and LOG_HEURE, and are not
        /// parsed here.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("LOG_DATE", false, null, true, false, 0, 0)]
        public string sDate;

        [BRIDATOAttributRubriqueBdd("LOG_HEURE", false, null, true, false, 0, 0)]
        public string sHeure;

        [BRIDATOAttributRubriqueBdd("LOG_NOM_PRIMARY", false, null, true, false, 0, 0)]
        public string sNomPrimary;

        [BRIDATOAttributRubriqueBdd("LOG_MEMO_SQL", false, null, true, false, 0, 0)]
        public string sRequete;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(BRIDATOTableLog);
        }
    }
}
