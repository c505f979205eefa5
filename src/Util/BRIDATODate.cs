/*
 * Converts between fixed-width date or time digit strings, chosen by the Format enum, and DateTime
 * or TimeSpan values, and provides calendar helpers. DateChaineVersDateTime parses by fixed
 * substring positions; shorter layouts are padded and passed to a longer case. DateValide wraps it
 * and returns false where parsing would throw. DateTimeVersDateChaine goes the other way,
 * stripping punctuation from the sortable "u" string and cutting substrings out of it. The
 * remaining methods compute weekday numbers, day counts from a 1800-01-01 base, the nth or last
 * weekday of a month and the culture's week start, and parse hour:minute durations.
 */
using System;
using System.Globalization;

namespace BRIDATO.Util
{
    public class BRIDATODate
    {
        /// <summary>
        /// Not every member is handled by every conversion: HHMMSS, TIME_STAMP and ISO are not
        /// parsed by DateChaineVersDateTime, and AAMMJJ and JJMMAA are not produced by
        /// DateTimeVersDateChaine.
        /// </summary>
        public enum Format
        {
            AAAA,
            AAAAMM,
            AAAAMMJJ,
            AAMMJJ,
            AAAAMMJJHH,
            AAAAMMJJHHMM,
            AAAAMMJJHHMMSS,
            HHMM,
            HHMMSS,
            TIME_STAMP,
            JJMMAAAA,
            JJMMAA,
            MMAAAA,
            ISO
        };

        /// <summary>
        /// Only a null or empty string gives null; any other string goes through the parser and can
        /// throw.
        /// </summary>
        public static DateTime? DateChaineVersDateTimeNullable(string sDate, Format format = Format.AAAAMMJJ)
        {
            return String.IsNullOrEmpty(sDate) ? (DateTime?)null : DateChaineVersDateTime(sDate, format);
        }

        /// <summary>
        /// ToLocalTime treats this Unspecified-kind value as UTC, so the seconds count from
        /// midnight UTC and the result is local time. Fractional seconds are kept.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        /// <summary>
        /// Transformation d'une date sous forme de chaine en 
        /// sous forme de DateTime
        /// </summary>
        /// <param name="sDate"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static DateTime DateChaineVersDateTime(string sDate, Format format = Format.AAAAMMJJ)
        {
            DateTime date;

            switch (format)
            {
                case Format.HHMM:
                    // The time is placed on the base day, so "1430" becomes "19700101143000",
                    // which parses to 1970-01-01 14:30:00; only the time of day carries meaning.
                    date = DateChaineVersDateTime("19700101" + sDate + "00", Format.AAAAMMJJHHMMSS);
                    break;

                case Format.AAAA:
                    // Pads to the first day, so "2024" becomes "20240101", which parses as January
                    // 1.
                    sDate += "0101";
                    return DateChaineVersDateTime(sDate, Format.AAAAMMJJ);

                case Format.AAAAMM:
                    sDate += "01";
                    return DateChaineVersDateTime(sDate, Format.AAAAMMJJ);

                case Format.AAAAMMJJ:
                    // The catch turns both a Substring failure on short input and a bad number or
                    // calendar value into BRIDATOException, dropping the original exception.
                    // Characters after position 8 are ignored, so "20240305XYZ" still parses.
                    try
                    {
                        var annee = Convert.ToInt32(sDate.Substring(0, 4));
                        var mois = Convert.ToInt32(sDate.Substring(4, 2));
                        var jour = Convert.ToInt32(sDate.Substring(6, 2));
                        date = new DateTime(annee, mois, jour);
                    }
                    catch
                    {
                        throw new BRIDATOException("Format de date AAAAMMJJ incorrect (" + sDate + ")");
                    }
                    break;
                case Format.AAMMJJ:
                    try
                    {
                        // The two-digit year always lands in 2000–2099, so "990101" gives
                        // 2099-01-01.
                        var annee = 2000 + Convert.ToInt32(sDate.Substring(0, 2));
                        var mois = Convert.ToInt32(sDate.Substring(2, 2));
                        var jour = Convert.ToInt32(sDate.Substring(4, 2));
                        date = new DateTime(annee, mois, jour);
                    }
                    catch
                    {
                        throw new BRIDATOException("Format de date AAAAMMJJ incorrect (" + sDate + ")");
                    }
                    break;

                case Format.AAAAMMJJHH:
                    try
                    {
                        var annee = Convert.ToInt32(sDate.Substring(0, 4));
                        var mois = Convert.ToInt32(sDate.Substring(4, 2));
                        var jour = Convert.ToInt32(sDate.Substring(6, 2));
                        var heure = Convert.ToInt32(sDate.Substring(8, 2));
                        date = new DateTime(annee, mois, jour, heure, 0, 0);
                    }
                    catch
                    {
                        throw new BRIDATOException("Format de date AAAAMMJJHH incorrect (" + sDate + ")");
                    }
                    break;

                case Format.AAAAMMJJHHMM:
                    try
                    {
                        var annee = Convert.ToInt32(sDate.Substring(0, 4));
                        var mois = Convert.ToInt32(sDate.Substring(4, 2));
                        var jour = Convert.ToInt32(sDate.Substring(6, 2));
                        var heure = Convert.ToInt32(sDate.Substring(8, 2));
                        var minutes = Convert.ToInt32(sDate.Substring(10, 2));
                        date = new DateTime(annee, mois, jour, heure, minutes, 0);
                    }
                    catch
                    {
                        throw new BRIDATOException("Format de date AAAAMMJJHHMM incorrect (" + sDate + ")");
                    }
                    break;

                case Format.AAAAMMJJHHMMSS:
                    try
                    {
                        var annee = Convert.ToInt32(sDate.Substring(0, 4));
                        var mois = Convert.ToInt32(sDate.Substring(4, 2));
                        var jour = Convert.ToInt32(sDate.Substring(6, 2));
                        var heure = Convert.ToInt32(sDate.Substring(8, 2));
                        var minutes = Convert.ToInt32(sDate.Substring(10, 2));
                        var secondes = Convert.ToInt32(sDate.Substring(12, 2));
                        date = new DateTime(annee, mois, jour, heure, minutes, secondes);
                    }
                    catch
                    {
                        throw new BRIDATOException("Format de date AAAAMMJJHHMMSS incorrect (" + sDate + ")");
                    }
                    break;
                // Unlike the cases above, these three cases have no try block, so bad input raises
                // the framework exception rather than BRIDATOException.
                case Format.JJMMAAAA:
                    {
                        // Reads day, month and year from positions 0, 2 and 4 of a digit-only
                        // string, so "05032024" gives 2024-03-05. This is not the slash form that
                        // DateTimeVersDateChaine writes for the same Format.
                        var annee = Convert.ToInt32(sDate.Substring(4, 4));
                        var mois = Convert.ToInt32(sDate.Substring(2, 2));
                        var jour = Convert.ToInt32(sDate.Substring(0, 2));
                        date = new DateTime(annee, mois, jour, 0, 0, 0);
                        break;
                    }

                case Format.JJMMAA:
                    {
                        // The "20" prefix puts the year in 2000–2099, as in AAMMJJ.
                        var annee = Convert.ToInt32("20" + sDate.Substring(4, 2));
                        var mois = Convert.ToInt32(sDate.Substring(2, 2));
                        var jour = Convert.ToInt32(sDate.Substring(0, 2));
                        date = new DateTime(annee, mois, jour, 0, 0, 0);
                        break;
                    }

                case Format.MMAAAA:
                    {
                        var annee = Convert.ToInt32(sDate.Substring(2, 4));
                        var mois = Convert.ToInt32(sDate.Substring(0, 2));
                        // MMAAAA carries no day, so the first of the month is used.
                        const int jour = 1;
                        date = new DateTime(annee, mois, jour, 0, 0, 0);
                        break;
                    }

                default:
                    // HHMMSS, TIME_STAMP and ISO all land here.
                    throw new BRIDATOException("Format de date inconnue ou non autorisé.");
            }
            return date;
        }


        /// <summary>
        /// Transformation d'une date DateTime en une chaine
        /// </summary>
        /// <param name="date"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string DateTimeVersDateChaine(DateTime date, Format format = Format.AAAAMMJJ)
        {
            // The "u" pattern gives "yyyy-MM-dd HH:mm:ssZ" with no time-zone conversion. After the
            // three replacements it becomes "yyyyMMddHHmmssZ", for example "20240305140709Z", so
            // year, month, day, hour, minutes and seconds start at positions 0, 4, 6, 8, 10 and
            // 12. The trailing Z is always cut off by the substrings below.
            var sDate = date.ToString("u");
            sDate = sDate.Replace("-", "");
            sDate = sDate.Replace(":", "");
            sDate = sDate.Replace(" ", "");
            switch (format)
            {
                case Format.AAAA:
                    sDate = sDate.Substring(0, 4);
                    break;
                case Format.AAAAMM:
                    sDate = sDate.Substring(0, 6);
                    break;
                case Format.AAAAMMJJ:
                    sDate = sDate.Substring(0, 8);
                    break;
                case Format.AAAAMMJJHH:
                    sDate = sDate.Substring(0, 10);
                    break;
                case Format.HHMM:
                    // Positions 8 to 11 hold hour and minutes, so "20240305140709Z" gives "1407".
                    sDate = sDate.Substring(8, 4);
                    break;
                case Format.HHMMSS:
                    sDate = sDate.Substring(8, 6);
                    break;
                case Format.AAAAMMJJHHMM:
                    sDate = sDate.Substring(0, 12);
                    break;
                case Format.AAAAMMJJHHMMSS:
                    sDate = sDate.Substring(0, 14);
                    break;
                case Format.TIME_STAMP:
                    // Rebuilds a separated form from the digits, for example "2024-03-05
                    // 14:07:09".
                    sDate = sDate.Substring(0, 4) + "-" + sDate.Substring(4, 2) + "-" + sDate.Substring(6, 2) + " " + sDate.Substring(8, 2) + ":" + sDate.Substring(10, 2) + ":" + sDate.Substring(12, 2);
                    break;
                case Format.JJMMAAAA:
                    // Unlike the digit-only layouts above, these two insert slashes, for example
                    // "05/03/2024" and "03/2024".
                    sDate = sDate.Substring(6, 2) + "/" + sDate.Substring(4, 2) + "/" + sDate.Substring(0, 4);
                    break;
                case Format.MMAAAA:
                    sDate = sDate.Substring(4, 2) + "/" + sDate.Substring(0, 4);
                    break;
                case Format.ISO:
                    // Formats directly from the DateTime with milliseconds, for example
                    // "2024-03-05T14:07:09.123", instead of using the stripped string.
                    sDate = date.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                    break;
                default:
                    throw new BRIDATOException("Format de date inconnue.");
            }
            return sDate;
        }

        /// <summary>
        /// Transformation d'une heure de type TimeSpan en une chaine
        /// </summary>
        /// <param name="heure"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string TimeSpanVersDateChaine(TimeSpan heure, Format format = Format.HHMMSS)
        {
            switch (format)
            {
                case Format.HHMM:
                    // Uses only the Hours component, so whole days are dropped: a span of 1 day 2
                    // h 5 min gives "0205".
                    return string.Format("{0:D2}{1:D2}", heure.Hours, heure.Minutes);
                case Format.HHMMSS:
                    return string.Format("{0:D2}{1:D2}{2:D2}", heure.Hours, heure.Minutes, heure.Seconds);
                default:
                    throw new BRIDATOException("Format d'heure non géré.");
            }
        }

        /// <summary>
        /// Vérifie que la date sous forme de chaine est valide
        /// </summary>
        /// <param name="sDate"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static bool DateValide(string sDate, Format format = Format.AAAAMMJJ)
        {
            // The parsed value is discarded; only the outcome is returned.
            return DateValide(sDate, out DateTime? date, format);
        }

        /// <summary>
        /// Vérifie que la date sous forme de chaine est valide
        /// </summary>
        /// <param name="sDate"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static bool DateValide(string sDate, out DateTime? date, Format format = Format.AAAAMMJJ)
        {
            // date stays null on every path that returns false.
            date = null;
            if (String.IsNullOrEmpty(sDate))
                return false;
            try
            {
                switch (format)
                {
                    case (Format.AAAA):
                        // Date layouts only check a minimum length, so trailing characters pass.
                        // HHMM and HHMMSS require an exact length.
                        if (sDate.Length < 4)
                            return false;
                        sDate += "0101";
                        break;

                    case (Format.AAAAMM):
                        if (sDate.Length < 6)
                            return false;
                        sDate += "01";
                        break;

                    case (Format.AAAAMMJJ):
                        if (sDate.Length < 8)
                            return false;
                        break;

                    case (Format.HHMM):
                        if (sDate.Length != 4)
                            return false;
                        date = DateChaineVersDateTime(sDate, Format.HHMM);
                        return true;

                    case (Format.HHMMSS):
                        if (sDate.Length != 6)
                            return false;
                        // Prefixes the base day, so "143000" is checked as 1970-01-01 14:30:00.
                        date = DateChaineVersDateTime("19700101" + sDate, Format.AAAAMMJJHHMMSS);
                        return true;

                    case (Format.AAAAMMJJHHMM):
                        if (sDate.Length < 12)
                            return false;
                        date = DateChaineVersDateTime(sDate, Format.AAAAMMJJHHMM);
                        return true;

                    case (Format.AAAAMMJJHHMMSS):
                        if (sDate.Length < 14)
                            return false;
                        date = DateChaineVersDateTime(sDate, Format.AAAAMMJJHHMMSS);
                        return true;

                    case (Format.JJMMAAAA):
                        // Reorders the string to AAAAMMJJ, so "05032024" becomes "20240305". Input
                        // that is too short throws in Substring and the catch turns it into false.
                        sDate = sDate.Substring(4, 4) + sDate.Substring(2, 2) + sDate.Substring(0, 2);
                        break;

                    case (Format.AAMMJJ):
                    case (Format.AAAAMMJJHH):
                    case (Format.JJMMAA):
                    case (Format.MMAAAA):
                        // Validity here depends on DateChaineVersDateTime throwing, which the
                        // catch turns into false. TIME_STAMP and ISO match no case and fall
                        // through to the AAAAMMJJ parse below.
                        date = DateChaineVersDateTime(sDate, format);
                        return true;
                }
                date = DateChaineVersDateTime(sDate, Format.AAAAMMJJ);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Numéro du jour de la semaine de la date
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int DateversJour(DateTime date)
        {
            // Renumbers weekdays so Monday is 1 through Saturday 6 and Sunday is 7 instead of 0.
            if (date.DayOfWeek == DayOfWeek.Sunday)
                return 7;
            else
                return (int)date.DayOfWeek;
        }

        /// <summary>
        /// Calcul de la partie entiere d'une date à partir du 1er janvier 1800
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int DateVersEntier(DateTime date)
        {
            // Counts days with 1800-01-01 as day 1. The floor keeps the same number for any time
            // of day: 1800-01-02 12:00 is 1.5 days after the base, floors to 1 and returns 2.
            // Earlier dates give 0 or less.
            return Convert.ToInt32(Math.Floor((date - new DateTime(1800, 1, 1)).TotalDays)) + 1;
        }

        /// <summary>
        /// Transformation d'un nombre en Date
        /// </summary>
        /// <param name="inbjour"></param>
        /// <returns></returns>
        public static DateTime EntierversDate(double inbjour)
        {
            // Inverse of DateVersEntier: 1 gives 1800-01-01, and a fraction becomes the time of
            // day, so 2.5 gives 1800-01-02 12:00.
            return new DateTime(1800, 1, 1).AddDays(inbjour - 1d);
        }

        /// <summary>
        /// Starts on day 1 of the month and counts matching weekdays, so the 2nd Tuesday of a month
        /// that starts on a Tuesday is day 8. A count of 0 or less returns day 1. If the month has
        /// fewer occurrences, the search continues into the next month.
        /// </summary>
        public static DateTime RecupererNthOccurenceJourDansLeMois(DateTime date, DayOfWeek jour, int occurenceRecherchee)
        {
            var occurence = 0;
            var datetimeControle = new DateTime(date.Year, date.Month, 1);
            while (occurence < occurenceRecherchee)
            {
                if (datetimeControle.DayOfWeek == jour)
                    occurence++;
                if (occurence == occurenceRecherchee)
                    break;
                datetimeControle = datetimeControle.AddDays(1);
            }
            return datetimeControle;
        }

        public static DateTime RecupererDerniereOccurenceJourDansLeMois(DateTime date, DayOfWeek jour)
        {
            // Starts on the month's last day and steps back at most six days to the wanted
            // weekday.
            var datetimeControle = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
            while (datetimeControle.DayOfWeek != jour)
            {
                datetimeControle = datetimeControle.AddDays(-1);
            }
            return datetimeControle;
        }

        public static DateTime PremierJourDeLaSemaine(DateTime date)
        {
            // The week start comes from the current culture. With a Monday start, a Sunday gives 0
            // - 1 = -1, corrected to 6, so the result is 6 days earlier. The time of day is kept.
            var debutsemaine = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            var diff = (int)date.DayOfWeek - (int)debutsemaine;
            if (diff < 0)
                diff += 7;
            return date.AddDays(-diff);
        }

        /// <summary>
        /// Accepts exactly two colon-separated integers. The TimeSpan constructor carries extra
        /// minutes into hours, so "1:75" gives 2:15. Negative numbers parse, and "1:30:00" fails
        /// because it has three parts.
        /// </summary>
        public static bool TryParseDureeTHMM(string chaine, out TimeSpan duree)
        {
            duree = TimeSpan.Zero;
            if (String.IsNullOrEmpty(chaine))
                return false;
            var splitted = chaine.Split(':');
            if (splitted.Length != 2)
                return false;
            if (!int.TryParse(splitted[0], out var nbh))
                return false;
            if (!int.TryParse(splitted[1], out var nbm))
                return false;
            duree = new TimeSpan(nbh, nbm, 0);
            return true;
        }
    }
}
