using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BRIDATO.Util
{
    /// <summary>
    /// Lecture d'un fichier ini : [section] puis cle=valeur, commentaires commençant par ; ou #
    /// </summary>
    public class BRIDATOFichierIni
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public BRIDATOFichierIni(string sCheminFichier)
        {
            Dictionary<string, string> section = null;
            foreach (string sLigneBrute in File.ReadAllLines(sCheminFichier, Encoding.Default))
            {
                string sLigne = sLigneBrute.Trim();
                if (sLigne.Length == 0 || sLigne.StartsWith(";") || sLigne.StartsWith("#"))
                {
                    continue;
                }

                if (sLigne.StartsWith("[") && sLigne.EndsWith("]"))
                {
                    string sNomSection = sLigne.Substring(1, sLigne.Length - 2).Trim();
                    if (!sections.TryGetValue(sNomSection, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(sNomSection, section);
                    }
                }
                else if (section != null)
                {
                    int iEgal = sLigne.IndexOf('=');
                    string sCle = (iEgal < 0 ? sLigne : sLigne.Substring(0, iEgal)).Trim();
                    section[sCle] = iEgal < 0 ? string.Empty : sLigne.Substring(iEgal + 1).Trim().Trim('"');
                }
            }
        }

        /// <summary>
        /// Valeur de la clé dans la section, ou la valeur par défaut si elle n'existe pas
        /// </summary>
        public string GetSetting(string sSection, string sCle, string sDefaut)
        {
            if (sections.TryGetValue(sSection, out Dictionary<string, string> section) && section.TryGetValue(sCle, out string sValeur))
            {
                return sValeur;
            }

            return sDefaut;
        }

        /// <summary>
        /// Flux mémoire sur un texte, lu ligne à ligne
        /// </summary>
        public class BRIDATOMemoryStream : MemoryStream
        {
            private readonly StreamReader lecteur;

            public BRIDATOMemoryStream(string sTexte) : base(Encoding.UTF8.GetBytes(sTexte ?? string.Empty))
            {
                lecteur = new StreamReader(this, Encoding.UTF8);
            }

            /// <summary>
            /// Ligne suivante, null à la fin du texte
            /// </summary>
            public string ReadLine()
            {
                return lecteur.ReadLine();
            }
        }
    }
}
