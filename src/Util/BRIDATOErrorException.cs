/*
 * Serializable error carrier holding one message, which can be thrown as a WCF SOAP fault with
 * itself as the detail.
 */
using System.ServiceModel;

namespace BRIDATO.Util
{
    /// <summary>
    /// Serializable lets the instance be carried as fault detail.
    /// </summary>
    [System.Serializable]
    public class BRIDATOErrorException
    {
        public string sMessage;

        //---------------------------------------------------------------------------------------------
        //  Constructor :
        //---------------------------------------------------------------------------------------------
        public BRIDATOErrorException(string psMessage)
        {
            this.sMessage = psMessage;
        }

        /// <summary>
        /// Leaves sMessage null, so getMessage then returns null.
        /// </summary>
        public BRIDATOErrorException()
        {
        }

        // Fonction pour récupérer le message d'erreur en cours.
        public virtual string getMessage()
        {
            return sMessage;
        }

        //-----------------------------------------------------------------------
        //  Method : faultException
        //-----------------------------------------------------------------------
        //  Envoi une exception sous une forme encapsulable dans un SOAP
        //-----------------------------------------------------------------------
        public virtual void faultException()
        {
            throw new FaultException<BRIDATOErrorException>(this);
        }
    }
}
