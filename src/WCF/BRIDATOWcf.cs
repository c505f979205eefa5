/*
 * Abstract base that opens a MySQL connection when it is constructed. The server comes from the
 * BRIDATOWcfServeur app setting when that is present. If connecting fails, it throws
 * BRIDATOException with the connection's last error; bConnecte reports the live connection state.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using BRIDATO.SQL;
using BRIDATO.Util;

namespace BRIDATO.WCF
{
    [CLSCompliant(false)]
    public abstract class BRIDATOWcf
    {
        protected BRIDATOBddMySQLCnx cnx;
        protected bool bConnecte
        {
            get { return this.cnx.isConnecte(); }
        }

        public BRIDATOWcf()
        {
            this.cnx = new BRIDATOBddMySQLCnx();

            if (this.cnx.Connect("root", "", ConfigurationManager.AppSettings["BRIDATOWcfServeur"] ?? "192.168.0.7", "modele_acdpaie") == false)
            {
                throw new BRIDATOException(this.cnx.err_DernierMsgErreur);
            }
        }
    }
}
