using System;
using System.Collections.Generic;

namespace BRIDATO.Util {
    /// <summary>
    /// Numéro du format
    //HHMM
    //HHMMSS
    //HHMMSSCC
    //HHHMM
    /// </summary>
    public class BRIDATOHeure {
        /// <summary>
        /// Vérifie la validité de l'heure
        /// </summary>
        /// <param name="sVal"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static bool HeureValide(string sVal, Format format = Format.HHMM) {
            if (string.IsNullOrEmpty(sVal))
                return false;
            switch (format) {
                case Format.HHMM: if (sVal.Length != 4) return false; break;
                case Format.HHMMSS: if (sVal.Length != 6) return false; break;
                case Format.HHMMSSCC: if (sVal.Length != 8) return false; break;
                case Format.HHHMM: if (sVal.Length != 5) return false; break;
            }
            // que des chiffres, centièmes compris
            foreach (char c in sVal)
                if (c < '0' || c > '9') return false;
            // HHHMM est une durée : heure sur trois chiffres sans limite, seules les minutes sont vérifiées
            if (format == Format.HHHMM)
                return Convert.ToInt16(sVal.Substring(3, 2)) <= 59;
            // valider heure
            if (Convert.ToInt16(sVal.Substring(0, 2)) < 0 || Convert.ToInt16(sVal.Substring(0, 2)) > 23)
                return false;
            // valider minute
            if (Convert.ToInt16(sVal.Substring(2, 2)) < 0 || Convert.ToInt16(sVal.Substring(2, 2)) > 59)
                return false;
            // Only the seconds pair is range-checked; the HHMMSSCC hundredths may be any two digits.
            if (sVal.Length > 4) {
                // valider
                var isec = Convert.ToInt16(sVal.Substring(4, 2));
                if (isec < 0 || isec > 59)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// No range check here, unlike HeureValide, so a duration may exceed 23 hours in HHHMM,
        /// e.g. "12030" gives 120 h 30 min.
        /// </summary>
        public static TimeSpan DureeToTimeSpan(string sval, Format format) {
            TimeSpan ptime = new TimeSpan();
            var h = Convert.ToInt32(sval.Substring(0, 2));
            var m = Convert.ToInt32(sval.Substring(2, 2));
            var sec = 0;
            switch (format) {
                case Format.HHMM: ptime = new TimeSpan(h, m, 0); break;
                case Format.HHMMSS: case Format.HHMMSSCC: sec = Convert.ToInt32(sval.Substring(4, 2));
                    ptime = new TimeSpan(0, h, m, sec, format == Format.HHMMSSCC ? Convert.ToInt32(sval.Substring(6, 2)) * 10 : 0); break;
                // HHHMM reads a three-digit hour, so the two-digit h and m read above are
                // overwritten.
                case Format.HHHMM: h = Convert.ToInt32(sval.Substring(0, 3));
                    m = Convert.ToInt32(sval.Substring(3, 2));
                    ptime = new TimeSpan(h, m, sec); break;
            }
            return ptime;
        }
        public static TimeSpan HeureToTimeSpan(string sval, Format format) {
            // Validates as a clock time first (HHHMM as a duration), so in the other formats
            // durations past 23:59 are refused here but accepted by DureeToTimeSpan.
            if (!HeureValide(sval, format))
                throw new BRIDATOException("Format heure invalide " + sval);
            return DureeToTimeSpan(sval, format);
        }
        /// <summary>
        /// Convertir une durée au format numérique 
        /// Heures.fraction ex. 8.5 = 8 heures et 30 minutes
        /// </summary>
        /// <param name="format">Type format secondes, minutes, ...</param>
        /// <returns></returns>
        public static double TimeSpanToReel(TimeSpan duree, FormatDuree format = FormatDuree.Heures) {
            switch (format) {
                case FormatDuree.Jours: return duree.TotalDays;
                case FormatDuree.Heures: return duree.TotalHours;
                case FormatDuree.Minutes: return duree.TotalMinutes;
                case FormatDuree.Secondes: return duree.TotalSeconds;
                default: return duree.TotalHours;
            }
        }
        /// <summary>
        /// FromHours and similar round to the millisecond, and NaN or values past TimeSpan's range
        /// throw.
        /// </summary>
        public static TimeSpan ReelToTimeSpan(double duree, FormatDuree format = FormatDuree.Heures) {
            switch (format) {
                case FormatDuree.Jours: return TimeSpan.FromDays(duree);
                case FormatDuree.Heures: return TimeSpan.FromHours(duree);
                case FormatDuree.Minutes: return TimeSpan.FromMinutes(duree);
                case FormatDuree.Secondes: return TimeSpan.FromSeconds(duree);
                default: return TimeSpan.FromHours(duree);
            }
        }
        /// <summary>
        /// Formate une heure pour avoir 4 digits
        /// </summary>
        /// <param name="heureaformat"></param>
        /// <returns></returns>
        public static string formatHeure(string heureaformat) {
            string hr = heureaformat;
            // Pads on the left only; a string already 4 or more characters long is returned
            // unchanged, e.g. "830" gives "0830".
            for (int i = hr.Length; i < 4; i++)
                hr = "0" + hr;
            return hr;
        }
        public static string DateTimeToHeure(DateTime datetime, Format format = Format.HHMM) {
            switch (format) {
                case Format.HHMM: return datetime.ToString("HHmm");
                case Format.HHMMSS: return datetime.ToString("HHmmss");
                case Format.HHMMSSCC: return datetime.ToString("HHmmssff");
                default: return "";
            }
        }
        public static DateTime HeuretoDateTime(string heure, Format format = Format.HHMM) {
            switch (format) {
                case Format.HHMM:
                    try {
                        var hh = Convert.ToInt32(heure.Substring(0, 2));
                        var mn = Convert.ToInt32(heure.Substring(2, 2));
                        // The date part is fixed at 2000-01-01 so only the time of day matters;
                        // out-of-range hours or minutes throw and are rewrapped below.
                        return new DateTime(2000, 1, 1, hh, mn, 0);
                    }
                    catch {
                        throw new BRIDATOException("Format d'heure HHMM incorrect (" + heure + ")");
                    }
                case Format.HHMMSS:
                case Format.HHMMSSCC:
                    try {
                        var hh = Convert.ToInt32(heure.Substring(0, 2));
                        var mn = Convert.ToInt32(heure.Substring(2, 2));
                        var sc = Convert.ToInt32(heure.Substring(4, 2));
                        return new DateTime(2000, 1, 1, hh, mn, sc, format == Format.HHMMSSCC ? Convert.ToInt32(heure.Substring(6, 2)) * 10 : 0);
                    }
                    catch {
                        throw new BRIDATOException("Format d'heure HHMM incorrect (" + heure + ")");
                    }
                default:
                    // HHHMM is not parsed and yields DateTime.MinValue, not an exception.
                    return DateTime.MinValue;
            }
        }
        public static string ReelVersHeure(double duree) {
            var h = (int)Math.Truncate(duree);
            var m = duree - h;
            // Rounding the fraction can reach 60, e.g. 7.999 gives 59.94 rounded to 60, which the
            // next step carries into the hour.
            m = Math.Round(m * 60, 0);
            if (m == 60) {
                h++; m = 0;
            }
            // Negative inputs keep the sign on both parts, e.g. -1.5 gives "-01:-30".
            return string.Format("{0:00}:{1:00}", h, m);
        }
        public static double HeureVersReel(string duree) {
            var hm = duree.Split(':');
            var h = Convert.ToInt32(hm[0]);
            // The minutes fraction is rounded to two decimals, so "08:20" gives 8.33, not an exact
            // third.
            var m = Math.Round((Convert.ToDouble(hm[1]) / 60), 2);
            return h + m;
        }
        /// <summary>
        /// Présenter en texte un temps réel
        /// </summary>
        /// <param name="duree"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string ReelToString(double duree, FormatDuree format = FormatDuree.Heures) {
            var ptime = ReelToTimeSpan(duree, format);
            List<string> lstParties = new List<string>();
            Func<int, string> plurielText = (p) => p > 1 ? "s" : string.Empty;
            int joursCount = ptime.Days;
            int heuresCount = ptime.Hours;
            int minutesCount = ptime.Minutes;
            int secondesCount = ptime.Seconds;
            // Zero parts are skipped, so a zero duration gives an empty string; only counts over 1
            // take the plural "s".
            if (joursCount > 0) { lstParties.Add($"{joursCount} jour{plurielText(joursCount)}"); }
            if (heuresCount > 0) { lstParties.Add($"{heuresCount} heure{plurielText(heuresCount)}"); }
            if (minutesCount > 0) { lstParties.Add($"{minutesCount} minute{plurielText(minutesCount)}"); }
            // Milliseconds are dropped, and a negative duration gives negative parts that are all
            // skipped, returning an empty string.
            if (secondesCount > 0) { lstParties.Add($"{secondesCount} seconde{plurielText(secondesCount)}"); }
            return string.Join(" ", lstParties.ToArray());
        }
        /// <summary>
        /// Numéro de format pour convertir HHmm en timespan
        /// </summary>
        public enum Format {
            HHMM, HHMMSS, HHMMSSCC, HHHMM
        }
        /// <summary>
        /// Numéro de format de durée pour convertir en temps réel (ex. heures en double 8.25= 8 heures 15 min) 
        /// </summary>
        public enum FormatDuree {
            Jours, Heures, Minutes, Secondes
        }
    }
}
