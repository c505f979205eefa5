/*
 * Scores how closely each given text matches a reference text by word counts, returning one
 * percentage per text in argument order. Line breaks become spaces and words are upper-cased, so
 * case and word order are ignored.
 */
using BRIDATO;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BRIDATO.Util
{
    public static class SimilarityText
    {
        public static double[] compareText(string referenceText, params string[] texts)
        {
            // Stocker les textes
            int nbtexts = texts.Count();

            // Stocker le résultats
            double[] pourcentages = new double[nbtexts];

            Dictionary<string, int>[] dicoTextes = new Dictionary<string, int>[nbtexts];
            int nbMotref = 0;
            double Pourcent = 0;
            int motsmanquants = 0;
            string[] tabRefWords = referenceText.Replace("\r\n", " ").ToUpper().Split(' ').ToArray();

            nbMotref = tabRefWords.Count();
            // Reference word frequencies; consecutive spaces yield an empty-string word that is
            // counted like any other.
            Dictionary<string, int> dicoTRef = tabRefWords.GroupBy(X => X).ToDictionary(key => key.Key, val => val.Count());
            for (int a = 0; a < nbtexts; a++)
            {
                string[] tabwords = texts[a].Replace("\r\n", " ").ToUpper().Split(' ').ToArray();
                dicoTextes[a] = tabwords.GroupBy(X => X).ToDictionary(key => key.Key, val => val.Count());

                motsmanquants = 0;
                Pourcent = 0;
                foreach (KeyValuePair<string, int> element in dicoTRef)
                {
                    if (dicoTextes[a].Keys.Contains(element.Key))
                    {
                        // A shared word adds the difference between its two counts; words found
                        // only in the compared text add nothing.
                        motsmanquants = motsmanquants + Math.Abs(dicoTextes[a][element.Key] - dicoTRef[element.Key]);
                    }
                    else
                    {
                        motsmanquants = motsmanquants + element.Value;
                    }
                }
                // Example: reference "A B A" against "A C" gives 1 (A) + 1 (missing B) = 2 of 3
                // words, so 1 - 2/3 → 33.33. Large count differences can push the score below
                // zero.
                Pourcent = 1 - Convert.ToDouble(motsmanquants) / Convert.ToDouble(nbMotref);

                pourcentages[a] = Math.Round((Pourcent * 100), 2);
            }

            return pourcentages;
        }

    }
}
