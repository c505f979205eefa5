/*
 * Carries one attachment of an error report: its type, its name and its content as a string, which
 * CreerFichierErreur fills with Base64-encoded zip bytes.
 */
using System.ComponentModel.DataAnnotations;

namespace BRIDATO.Util
{
    public class BRIDATOModelFichier
    {
        public TypesFichiers TypeFichier { get; set; }

        [Required]
        public string Nom { get; set; }

        [Required]
        public string Data { get; set; }

        public BRIDATOModelFichier(TypesFichiers TypeFichier, string Nom, string Data) {
            this.TypeFichier = TypeFichier;
            this.Nom = Nom;
            this.Data = Data;
        }

        public enum TypesFichiers
        {
            PileAppel,
            Texte,
        }
    }
}
