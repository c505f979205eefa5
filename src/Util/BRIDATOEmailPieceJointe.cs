using System;

namespace BRIDATO.Util
{
    /// <summary>
    /// Nothing ties Taille to Bytes.Length; every property stays null or 0 until it is set.
    /// </summary>
    public class BRIDATOEmailPieceJointe
    {
        /// <summary>
        /// Numéro de la pièce jointe correspondant à son ordre apparition dans le courriel's -1 si nom de fichier non standard.
        /// </summary>
        public Int16 Identifiant
        {
            get;
            set;
        }

        /// <summary>
        /// Nom de la piece jointe ainsi que son extension (Exemple : "facture.pdf")
        /// </summary>
        public string Nom
        {
            get;
            set;
        }

        /// <summary>
        /// Type mime de la piece jointe (Exemple : "application\pdf")
        /// </summary>
        public string MimeType
        {
            get;
            set;
        }

        /// <summary>
        /// Taille en octet du fichier joint
        /// </summary>
        public Int64 Taille
        {
            get;
            set;
        }

        /// <summary>
        /// Binaire de la piece jointe
        /// </summary>
        public Byte[] Bytes
        {
            get;
            set;
        }
    }
}
