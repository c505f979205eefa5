using MimeKit;
using MimeKit.IO;
using MimeKit.Text;

namespace BRIDATO.Util
{
    /// <summary>
    /// Parcourt un message MIME et en donne le corps en HTML (le texte brut est converti s'il n'y a pas de HTML)
    /// </summary>
    public class BRIDATOEmailVisiteurVisualisationHTML : MimeVisitor
    {
        public string CorpsHTML { get; private set; } = string.Empty;

        private bool bHtmlTrouve;

        protected override void VisitTextPart(TextPart entity)
        {
            if (entity.IsAttachment || bHtmlTrouve)
            {
                return;
            }

            if (entity.IsHtml)
            {
                CorpsHTML = entity.Text;
                bHtmlTrouve = true;
            }
            else if (string.IsNullOrEmpty(CorpsHTML))
            {
                var convertisseur = new TextToHtml();
                CorpsHTML = convertisseur.Convert(entity.Text);
            }
        }

        /// <summary>
        /// Taille décodée (en octets) du contenu d'une pièce jointe
        /// </summary>
        public static long CalculerTaillePieceJointe(MimePart piece)
        {
            if (piece?.Content == null)
            {
                return 0;
            }

            using (var mesure = new MeasuringStream())
            {
                piece.Content.DecodeTo(mesure);
                return mesure.Length;
            }
        }

        /// <summary>
        /// Taille (en octets) du message contenu dans une pièce jointe message/rfc822
        /// </summary>
        public static long CalculerTaillePieceJointe(MessagePart piece)
        {
            using (var mesure = new MeasuringStream())
            {
                piece.Message.WriteTo(mesure);
                return mesure.Length;
            }
        }
    }
}
