/*
 * Holds one failed email read from a .err file: the invoice and correspondent ids parsed from its
 * name, and the error text.
 */
namespace BRIDATO.Util
{
    public class BRIDATOErreurEnvoiEmailEnLot
    {
        public long factId;
        public long correspId;
        public string message;

        public BRIDATOErreurEnvoiEmailEnLot(long factId, long correspId, string message)
        {
            this.factId = factId;
            this.correspId = correspId;
            this.message = message;
        }
    }
}
