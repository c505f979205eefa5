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
        /// Taille (en octets) d'une pièce jointe : contenu décodé, ou message contenu pour un message/rfc822
        /// </summary>
        public static long CalculerTaillePieceJointe(MimeEntity piece)
        {
            using (var mesure = new MeasuringStream())
            {
                if (piece is MessagePart messagePart)
                {
                    messagePart.Message.WriteTo(mesure);
                }
                else if (piece is MimePart mimePart && mimePart.Content != null)
                {
                    mimePart.Content.DecodeTo(mesure);
                }
                return mesure.Length;
            }
        }
    }
}
