using System.IO;
using System.Linq;

namespace BRIDATO.Util
{
    /// <summary>
    /// Outils sur les chaînes
    /// </summary>
    public static class BRIDATOChaine
    {
        /// <summary>
        /// Les iLongueur derniers caractères de la chaîne
        /// </summary>
        public static string Droite(string sChaine, int iLongueur)
        {
            if (string.IsNullOrEmpty(sChaine) || iLongueur <= 0) return string.Empty;
            return iLongueur >= sChaine.Length ? sChaine : sChaine.Substring(sChaine.Length - iLongueur);
        }

        /// <summary>
        /// Les iLongueur premiers caractères de la chaîne
        /// </summary>
        public static string Gauche(string sChaine, int iLongueur)
        {
            if (string.IsNullOrEmpty(sChaine) || iLongueur <= 0) return string.Empty;
            return iLongueur >= sChaine.Length ? sChaine : sChaine.Substring(0, iLongueur);
        }

        /// <summary>
        /// Remplace les caractères interdits dans un nom de répertoire par "_"
        /// </summary>
        public static string ValiderNomRepertoire(string sNom)
        {
            char[] interdits = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string((sNom ?? string.Empty).Select(c => interdits.Contains(c) ? '_' : c).ToArray());
        }
    }
}
