/*
 * Generates and checks licence keys tied to a name and a town. A short format holds a number and a
 * validity date, and an extended format holds letter-coded XML settings. Generation encrypts a
 * plain payload by shifting characters through an alphabet built from CRCs of the name, the town
 * and the payload. It then interleaves the payload CRC into the result and wraps everything in a
 * two-digit checksum. analyseLicence reverses these steps, rejects a bad checksum or an invalid or
 * past date, and fills the fields the getters return. bmodeStr selects the format and must be set
 * before encrypting or decrypting, because it changes the alphabet.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.ServiceModel;

namespace BRIDATO.Util
{
    [Obfuscation(Exclude = false, ApplyToMembers = true, StripAfterObfuscation = true)]
    internal sealed class BRIDATOLicence
    {
        internal List<object> options;

        private bool bmodeStr;
        private string sMsgErreur;
        private bool bIGedIllimite;
        private bool bIDepotIllimite;
        private bool bIComptaIllimite;
        private bool bICompteIllimite;
        private string sDateValidite;
        private DateTime validité;
        private int iNbOption;
        private int iNbUnitAZCD;
        private int iNbUnitAZCDUtilisé;

        public string Numero
        { get; set; }

        //***************************************************************
        public bool clefAvance()
        {
            // True when the last key analysed or generated uses the extended format.
            return bmodeStr;
        }

        //***************************************************************
        public bool isiGedIllimité()
        {
            return bIGedIllimite;
        }

        //***************************************************************
        public bool isiDepotIllimité()
        {
            return true;
        }

        //***************************************************************
        public bool isiComptaIllimité()
        {
            return bIComptaIllimite;
        }

        //***************************************************************
        public bool isiCompteIllimité()
        {
            return bICompteIllimite;
        }

        //***************************************************************
        public DateTime getdateValidité()
        {
            return validité;
        }

        //***************************************************************
        public int getidOption()
        {
            return iNbOption;
        }

        //***************************************************************
        public int getnbUnit()
        {
            return iNbUnitAZCD;
        }

        //***************************************************************
        public int getnbUnitUtilisées()
        {
            return iNbUnitAZCDUtilisé;
        }

        //***************************************************************
        internal void analyseLicence(string nom, string ville, string licence, bool licenceweb = true)
        {
            int ix, iy, iz;
            string scle;
            int icrccompte, icrcville, icrctotal;

            if (String.IsNullOrEmpty(licence))
            {
                throw new BRIDATOException("Licence incorrecte");
            }

            // Removes the outer two characters, which hold the two hex digits of CalCulCRC over
            // the decrypted payload: the first digit at the start, the second at the end.
            string keytravail = licence.Substring(1, licence.Length - 2);
            string keypresentation = licence.Substring(0, 1) + licence.Substring(licence.Length - 1, 1);

            // Name and town are hashed after uppercasing, so a key decrypts the same whatever
            // letter case they are given in.
            icrccompte = this.CalculCRCCleCrypte(nom);
            icrcville = this.CalculCRCCleCrypte(ville);
            ix = icrccompte;
            iy = icrcville;

            string sdecrypte = "";
            string strzoneicrc = "";
            // Among the first 24 characters, those at indices 2, 5, …, 23 (eight in all) are the
            // hex digits of the payload CRC written by GenereCle. The other sixteen, plus
            // everything after index 23, form the encrypted payload. A key shorter than 26
            // characters or with non-hex digits throws the framework's exception, not
            // BRIDATOException.
            for (int i = 0; i < 24; i++)
            {
                if (i % 3 == 2)
                {
                    strzoneicrc += keytravail.Substring(i, 1);
                }
                else
                {
                    sdecrypte += keytravail.Substring(i, 1);
                }
            }
            sdecrypte += keytravail.Substring(24);
            icrctotal = int.Parse(strzoneicrc, NumberStyles.HexNumber);
            // A short key is 16 payload + 8 CRC + 2 checksum = 26 characters, and any other length
            // is read as extended. This must be set before Decrypte, whose alphabet depends on it.
            bmodeStr = licence.Length != 26;

            scle = this.Decrypte(sdecrypte, ix, iy, icrctotal);

            iz = int.Parse(keypresentation, NumberStyles.HexNumber);

            // A wrong name or town decrypts to a different payload. A payload whose checksum
            // differs from the two outer digits is rejected here.
            if (iz != this.CalCulCRC(scle))
            {
                throw new BRIDATOException("Licence incorrecte");
            }

            this.iNbUnitAZCD = 0;
            this.iNbUnitAZCDUtilisé = 0;

            bIGedIllimite = bIComptaIllimite = bIDepotIllimite = bICompteIllimite = false;

            if (this.bmodeStr)
            {
                BRIDATOXml licence1 = new BRIDATOXml(this.MigreData(scle), true);

                string s = licence1.getvalue("DOCUMENT/S/D", 0);

                if (!BRIDATODate.DateValide(s, BRIDATODate.Format.AAAAMMJJ))
                {
                    throw new BRIDATOException("Licence incorrecte");
                }

                validité = BRIDATODate.DateChaineVersDateTime(s, BRIDATODate.Format.AAAAMMJJ);

                if ((validité - DateTime.Now).Ticks < 0)
                {
                    throw new BRIDATOException("Licence expirée");
                }

                iNbUnitAZCD = Convert.ToInt32(licence1.getvalue("DOCUMENT/S/U", 0));

                // Only the exact text "1" counts as unlimited.
                bIGedIllimite = (licence1.getvalue("DOCUMENT/S/G", 0) == "1");
                bIDepotIllimite = (licence1.getvalue("DOCUMENT/S/O", 0) == "1");

                if (licenceweb)
                {
                    iNbOption = 0;
                }
                else
                {
                    iNbOption = Convert.ToInt32(licence1.getvalue("DOCUMENT/S/I", 0));
                }
            }
            else
            {
                // The short payload is 8 hex digits of a number followed by an 8-digit AAAAMMJJ
                // date; genereLicence writes 25 units as 00000019 and then the date. For a web
                // licence, that number becomes the unit count, options drop to 0 and dépôt is
                // marked unlimited. Otherwise the number stays as the option value and units stay
                // 0.
                this.iNbOption = int.Parse(scle.Substring(0, 8), NumberStyles.HexNumber);
                string sDate = scle.Substring(8, 8);

                if (!BRIDATODate.DateValide(sDate, BRIDATODate.Format.AAAAMMJJ))
                {
                    throw new BRIDATOException("Licence incorrecte");
                }

                this.validité = BRIDATODate.DateChaineVersDateTime(sDate, BRIDATODate.Format.AAAAMMJJ);

                if ((this.validité - DateTime.Now).Ticks < 0)
                {
                    throw new BRIDATOException("Licence expirée");
                }

                if (licenceweb)
                {
                    this.iNbUnitAZCD = this.iNbOption;
                    this.iNbOption = 0;
                    bIDepotIllimite = true;
                }
            }
        }

        //***************************************************************
        internal string genereLicence(string nom, string ville, DateTime validite, int nbUnité,
            bool bigedillimité, bool bidepotillimité)
        {
            // The extended format must be selected before GenereCle runs, because it adds a–j to
            // the alphabet.
            bmodeStr = true;

            // The payload is written in the letter-coded form that analyseLicence expands with
            // MigreData, where lowercase a–j are markup and not data.
            string sCle = "dSgjbDe" + BRIDATODate.DateTimeVersDateChaine(validite, BRIDATODate.Format.AAAAMMJJ) + "cD";
            sCle += "bUe" + nbUnité.ToString() + "cU";
            sCle += "bIe0cI";
            sCle += "bGe" + (bigedillimité ? "1" : "0") + "cG";
            sCle += "bOe" + (bidepotillimité ? "1" : "0") + "cO";
            sCle += "aSe";

            this.Numero = this.GenereCle(nom, ville, sCle);

            return Numero;
        }

        //***************************************************************
        internal string genereLicence(string nom, string ville, DateTime validite, int nbUnité)
        {
            bmodeStr = false;
            this.iNbUnitAZCD = nbUnité;

            string sCle = nbUnité.ToString("X8") + BRIDATODate.DateTimeVersDateChaine(validite, BRIDATODate.Format.AAAAMMJJ);

            this.Numero = this.GenereCle(nom, ville, sCle);

            return Numero;
        }

        //***************************************************************
        private string MigreData(string scle)
        {
            string sk = scle;

            // Each lowercase letter from a to j stands for an XML fragment. The j replacement runs
            // last because it inserts an i and a d that would otherwise be expanded again. None of
            // the earlier replacements produce those letters.
            sk = sk.Replace("a", "></");
            sk = sk.Replace("b", "><");
            sk = sk.Replace("c", "</");
            sk = sk.Replace("d", "<");
            sk = sk.Replace("e", ">");
            sk = sk.Replace("f", "=");
            sk = sk.Replace("g", " ");
            sk = sk.Replace("h", "\"\"");
            sk = sk.Replace("i", "'");
            sk = sk.Replace("j", "id=\"id0\"");

            sk = "<?xml version=\"1.0\"?>"
                + "<DOCUMENT xmlns:SOAP_ENC=\"http://schemas.xmlsoap.org/soap/encoding/\">" + sk + "</DOCUMENT>";

            return sk;
        }

        //***************************************************************
        /// <summary>
        /// Calcul un crc sur un caractere étendu (a-P)
        /// </summary>
        private int CalCulCRC(string cle)
        {
            // XORs every character: odd 1-based positions as they are, even ones as 255 minus the
            // code. For "AB": 65 ^ (255 − 66) = 0x41 ^ 0xBD = 0xFC. Characters up to 255 keep the
            // result between 0 and 255, which GenereCle's X2 format needs to get exactly two
            // digits.
            int icrc = 0;
            int i = 1;

            foreach (char letter in cle)
            {
                if (!IsOdd(i))
                {
                    icrc ^= (255 - letter);
                }
                else
                {
                    icrc ^= letter;
                }
                i++;
            }

            return icrc;
        }

        //***************************************************************
        private int CalculCRCCleCrypte(string cle)
        {
            // XORs each uppercased character code, moving even 1-based positions into the upper 16
            // bits: "AB" gives 65 ^ (66 << 16) = 0x00420041.
            string sMajuscule = cle.ToUpper();

            int icrc = 0;
            int i = 1;

            foreach (char letter in sMajuscule)
            {
                int j = letter;

                if (!IsOdd(i))
                {
                    j <<= 16;
                }

                icrc ^= j;
                i++;
            }

            return icrc;
        }

        //***************************************************************
        private string GenereCle(string nom, string ville, string cle)
        {
            int ixc = this.CalculCRCCleCrypte(nom);
            int iyc = this.CalculCRCCleCrypte(ville);
            int izc = this.CalculCRCCleCrypte(cle);

            // The payload CRC izc helps build the alphabet and is embedded in the key, so
            // analyseLicence can rebuild the same alphabet. X8 and a hex parse round-trip even
            // negative values.
            string sCryptee = this.Crypte(cle, ixc, iyc, izc);
            int j = 0;
            string sCrc = izc.ToString("X8");
            string sGenere = "";

            // The layout is two encrypted characters then one CRC hex digit, repeated eight times
            // (24 characters), then the rest of the payload. A payload shorter than 16 characters
            // makes Substring throw.
            sGenere += sCryptee.Substring(0, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(2, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(4, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(6, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(8, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(10, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(12, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            sGenere += sCryptee.Substring(14, 2);
            sGenere += sCrc.Substring(j, 1);
            j++;
            if (sCryptee.Length > 16)
            {
                sGenere += sCryptee.Substring(16);
            }

            int ifinal = this.CalCulCRC(cle);

            string sfinal = ifinal.ToString("X2");
            // With CalCulCRC = 0xFC, the key starts with F and ends with C.
            sGenere = sfinal.Substring(0, 1) + sGenere + sfinal.Substring(1, 1);

            return sGenere;
        }

        //***************************************************************
        private string Decrypte(string scle, int ix, int iy, int iz)
        {
            string sdecrypte = "";
            char[] alphabet = this.ConstruireAlphabet(ix, iy, iz);

            //décalage numérique différent sur les 3 caractères du bloc
            int d1, d2, d3;
            d1 = ix % alphabet.Length;
            d2 = iy % alphabet.Length;
            d3 = iz % alphabet.Length;

            // Index i uses d2 when i % 3 is 0, d3 when it is 1 and d1 when it is 2. Each character
            // is shifted back by the amount Crypte shifts it forward, so the two undo each other
            // only with the same ix, iy, iz and bmodeStr.
            for (int i = 0; i < scle.Length; i++)
            {
                switch ((i + 1) % 3)
                {
                    case 0:
                        sdecrypte += this.TrouveLettre(alphabet, scle[i], -d1).ToString();
                        break;
                    case 1:
                        sdecrypte += this.TrouveLettre(alphabet, scle[i], -d2).ToString();
                        break;
                    case 2:
                        sdecrypte += this.TrouveLettre(alphabet, scle[i], -d3).ToString();
                        break;
                }
            }

            return sdecrypte;
        }

        //***************************************************************
        private string Crypte(string scle, int ix, int iy, int iz)
        {
            string sdecrypte = "";
            char[] alphabet = this.ConstruireAlphabet(ix, iy, iz);

            int d1, d2, d3;
            d1 = ix % alphabet.Length;
            d2 = iy % alphabet.Length;
            d3 = iz % alphabet.Length;

            for (int i = 0; i < scle.Length; i++)
            {
                switch ((i + 1) % 3)
                {
                    case 0:
                        sdecrypte += this.TrouveLettre(alphabet, scle[i], d1).ToString();
                        break;
                    case 1:
                        sdecrypte += this.TrouveLettre(alphabet, scle[i], d2).ToString();
                        break;
                    case 2:
                        sdecrypte += this.TrouveLettre(alphabet, scle[i], d3).ToString();
                        break;
                }
            }

            return sdecrypte;
        }

        //***************************************************************
        private char TrouveLettre(char[] alphabet, char caractere, int iDecalage)
        {
            // Characters outside the alphabet, such as lowercase letters in the short format, are
            // returned unchanged. One wrap is enough for shifts already reduced by the alphabet
            // length: with 36 letters, index 30 shifted by 10 gives 40 − 36 = 4.
            List<char> alpha = new List<char>(alphabet);
            int i = alpha.IndexOf(caractere);

            if (i == -1)
            {
                return caractere;
            }

            i += iDecalage;
            if (i >= alpha.Count)
            {
                i -= alpha.Count;
            }

            if (i < 0)
            {
                i += alpha.Count;
            }

            return alpha[i];
        }

        //***************************************************************
        private char[] ConstruireAlphabet(int ix, int iy, int iz)
        {
            // Digits and capitals give 36 characters, or 46 with a–j in extended mode. With j =
            // (ix ^ iy ^ iz) % count, the result lists characters from the last down to index j,
            // then indices 0 to j − 1. For 36 characters and j = 2 that is Z…A, 9…2, 0, 1.
            List<char> Alphabet = new List<char>();
            List<char> Alphadecal = new List<char>();
            int id1 = 0;

            id1 ^= ix;
            id1 ^= iy;
            id1 ^= iz;

            for (char i = (char)48; i < (char)58; i++)
            {
                Alphabet.Add(i);
            }

            for (char i = (char)65; i < (char)91; i++)
            {
                Alphabet.Add(i);
            }

            if (bmodeStr)
            {
                for (char i = (char)97; i < (char)107; i++)
                {
                    Alphabet.Add(i);
                }
            }

            int j = id1 % Alphabet.Count;
            for (int i = Alphabet.Count; i > j; i--)
            {
                Alphadecal.Add(Alphabet[i - 1]);
            }

            for (int i = 0; i < j; i++)
            {
                Alphadecal.Add(Alphabet[i]);
            }

            return Alphadecal.ToArray();
        }

        //***************************************************************
        private bool IsOdd(int value)
        {
            return value % 2 != 0;
        }
    }
}
