/*
 * Application exception that logs its message when it is built and keeps it in an inner
 * BRIDATOErrorException, which can later be raised as a SOAP fault; getMessage and ToString both
 * read from that inner object.
 */
using BRIDATO.Log;
using BRIDATO.SQL;
using System;

namespace BRIDATO.Util
{
    //---------------------- Exception Système -------------------------------------

    public class BRIDATOException : System.ApplicationException
    {
        public BRIDATOErrorException exception;
        /// <summary>
        /// True only for the SQL constructor, which logs under Requete instead of General.
        /// </summary>
        public bool bSQL;

        //---------------------------------------------------------------------------------------------
        //  Constructor :
        //---------------------------------------------------------------------------------------------
        public BRIDATOException(string psMessage) : base(psMessage)
        {
            BRIDATOLog.Log(BRIDATOEnumLogMetier.Exception, BRIDATOEnumLogClasse.General, "ERREUR : " + psMessage + " \r\n " + StackTrace);
            exception = new BRIDATOErrorException(psMessage);
        }

        public BRIDATOException(string psMessage, string psSql) : base(psMessage)
        {
            bSQL = true;
            BRIDATOLog.Log(BRIDATOEnumLogMetier.Exception, BRIDATOEnumLogClasse.Requete, "ERREUR : " + psMessage + " "+psSql);
            // The inner object receives the SQL text followed by the stack trace; getMessage
            // returns whatever that object reports.
            exception = new BRINORELException(psMessage, psSql+"\r\n"+ StackTrace);
        }

        public string getMessage()
        {
            return exception.getMessage();
        }

        /// <summary>
        /// Returns only the message, without the type name or stack trace.
        /// </summary>
        public override string ToString()
        {
            return this.getMessage();
        }
    }

    /// <summary>
    /// Carries no extra data; the distinct type lets callers catch this case on its own.
    /// </summary>
    internal class BRIDATOExceptionRubriqueInexistante : BRIDATOException
    {
        public BRIDATOExceptionRubriqueInexistante(string message) : base(message) { }
    }

    internal class BRIDATOExceptionTableInexistante : BRIDATOException
    {
        public BRIDATOExceptionTableInexistante(string message) : base(message) { }
    }
}
