/*
 * Table-driven checks of BRIDATODate conversions between strings, DateTime and TimeSpan in each
 * Format value, plus validity checks, day numbering, Unix timestamps, nth-weekday lookups and
 * culture-dependent week starts. Parsed dates are compared as invariant-culture strings, so the
 * machine's culture does not change the result. The one test that switches CurrentCulture restores
 * it in finally.
 */
using System;
using System.Globalization;
using BRIDATO.Util;
using Xunit;
using Format = BRIDATO.Util.BRIDATODate.Format;

namespace BRIDATO.Tests.Util
{
    public class BRIDATODateTests
    {
        /// <summary>
        /// Missing parts default to the start: a year alone gives 1 January, a month gives day 1,
        /// and time-only formats land on 1970-01-01. Two-digit years such as 23 read as 2023.
        /// </summary>
        [Theory]
        [InlineData("2023", Format.AAAA, "2023-01-01 00:00:00")]
        [InlineData("202312", Format.AAAAMM, "2023-12-01 00:00:00")]
        [InlineData("20231231", Format.AAAAMMJJ, "2023-12-31 00:00:00")]
        [InlineData("231231", Format.AAMMJJ, "2023-12-31 00:00:00")]
        [InlineData("2023123114", Format.AAAAMMJJHH, "2023-12-31 14:00:00")]
        [InlineData("202312311405", Format.AAAAMMJJHHMM, "2023-12-31 14:05:00")]
        [InlineData("20231231140509", Format.AAAAMMJJHHMMSS, "2023-12-31 14:05:09")]
        [InlineData("1405", Format.HHMM, "1970-01-01 14:05:00")]
        [InlineData("31122023", Format.JJMMAAAA, "2023-12-31 00:00:00")]
        [InlineData("311223", Format.JJMMAA, "2023-12-31 00:00:00")]
        [InlineData("122023", Format.MMAAAA, "2023-12-01 00:00:00")]
        public void ChaineVersDateTime_DansChaqueFormat(string sDate, Format format, string attendu)
        {
            Assert.Equal(attendu, BRIDATODate.DateChaineVersDateTime(sDate, format).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void ChaineVersDateTime_DateFausseOuFormatNonLuLeveUneBRIDATOException_VideDonneNull()
        {
            // Called without a format, the parser reads yyyyMMdd, as the nullable call below
            // shows; 30 February is rejected with a BRIDATOException.
            Assert.Throws<BRIDATOException>(() => BRIDATODate.DateChaineVersDateTime("20230230"));
            // ISO input without fractional seconds is not accepted, although ISO output includes
            // milliseconds.
            Assert.Throws<BRIDATOException>(() => BRIDATODate.DateChaineVersDateTime("2023-12-31T14:05:09", Format.ISO));
            // An empty string gives null rather than an exception.
            Assert.Null(BRIDATODate.DateChaineVersDateTimeNullable(""));
            Assert.Equal(new DateTime(2023, 12, 31), BRIDATODate.DateChaineVersDateTimeNullable("20231231"));
        }

        /// <summary>
        /// Every row formats 31 December 2023 14:05:09.123. Only ISO shows the milliseconds, and
        /// JJMMAAAA and MMAAAA output uses slashes while their parsed input has none.
        /// </summary>
        [Theory]
        [InlineData(Format.AAAA, "2023")]
        [InlineData(Format.AAAAMM, "202312")]
        [InlineData(Format.AAAAMMJJ, "20231231")]
        [InlineData(Format.AAAAMMJJHH, "2023123114")]
        [InlineData(Format.HHMM, "1405")]
        [InlineData(Format.HHMMSS, "140509")]
        [InlineData(Format.AAAAMMJJHHMM, "202312311405")]
        [InlineData(Format.AAAAMMJJHHMMSS, "20231231140509")]
        [InlineData(Format.TIME_STAMP, "2023-12-31 14:05:09")]
        [InlineData(Format.JJMMAAAA, "31/12/2023")]
        [InlineData(Format.MMAAAA, "12/2023")]
        [InlineData(Format.ISO, "2023-12-31T14:05:09.123")]
        public void DateTimeVersChaine_DansChaqueFormat(Format format, string attendu)
        {
            Assert.Equal(attendu, BRIDATODate.DateTimeVersDateChaine(new DateTime(2023, 12, 31, 14, 5, 9, 123), format));
        }

        [Fact]
        public void TimeSpanVersChaine_HeuresDuJour_FormatNonGereLeve()
        {
            // The duration is 1 day, 2 hours, 3 minutes and 4 seconds. The day part is dropped, so
            // HHMM gives 0203 and the default, HHMMSS, gives 020304.
            var duree = new TimeSpan(1, 2, 3, 4);

            Assert.Equal("0203", BRIDATODate.TimeSpanVersDateChaine(duree, Format.HHMM));
            Assert.Equal("020304", BRIDATODate.TimeSpanVersDateChaine(duree));
            // Date formats are refused for durations, and AAMMJJ can be parsed but not produced.
            Assert.Throws<BRIDATOException>(() => BRIDATODate.TimeSpanVersDateChaine(duree, Format.AAAA));
            Assert.Throws<BRIDATOException>(() => BRIDATODate.DateTimeVersDateChaine(DateTime.Now, Format.AAMMJJ));
        }

        /// <summary>
        /// Rejections come from out-of-range fields (hour 25, second 60, 30 February), from a
        /// length that does not fit the format (ten digits for AAAAMMJJHHMM), or from an empty
        /// string.
        /// </summary>
        [Theory]
        [InlineData("2023", Format.AAAA, true)]
        [InlineData("202312", Format.AAAAMM, true)]
        [InlineData("20231231", Format.AAAAMMJJ, true)]
        [InlineData("20230230", Format.AAAAMMJJ, false)]
        [InlineData("", Format.AAAAMMJJ, false)]
        [InlineData("1405", Format.HHMM, true)]
        [InlineData("2505", Format.HHMM, false)]
        [InlineData("140509", Format.HHMMSS, true)]
        [InlineData("140560", Format.HHMMSS, false)]
        [InlineData("202312311405", Format.AAAAMMJJHHMM, true)]
        [InlineData("2023123114", Format.AAAAMMJJHHMM, false)]
        [InlineData("20231231140509", Format.AAAAMMJJHHMMSS, true)]
        [InlineData("31122023", Format.JJMMAAAA, true)]
        [InlineData("311223", Format.JJMMAA, true)]
        [InlineData("231231", Format.AAMMJJ, true)]
        [InlineData("122023", Format.MMAAAA, true)]
        [InlineData("2023123125", Format.AAAAMMJJHH, false)]
        public void DateValide_DansChaqueFormat(string sDate, Format format, bool attendu)
        {
            Assert.Equal(attendu, BRIDATODate.DateValide(sDate, format));
        }

        [Fact]
        public void DateValide_RendLaDateAvecSonHeure()
        {
            // The out value carries the time of day for timed formats and, for HHMM, the
            // 1970-01-01 date also seen when parsing.
            Assert.True(BRIDATODate.DateValide("20231231140509", out DateTime? date, Format.AAAAMMJJHHMMSS));
            Assert.Equal(new DateTime(2023, 12, 31, 14, 5, 9), date);
            Assert.True(BRIDATODate.DateValide("31122023", out date, Format.JJMMAAAA));
            Assert.Equal(new DateTime(2023, 12, 31), date);
            Assert.True(BRIDATODate.DateValide("1405", out date, Format.HHMM));
            Assert.Equal(new DateTime(1970, 1, 1, 14, 5, 0), date);
        }

        [Fact]
        public void Conversions_JourDeLaSemaineEntierEtTimestampUnix()
        {
            // 7 January 2024 is a Sunday and gives 7, while the Monday after gives 1: weeks run
            // from Monday=1 to Sunday=7.
            Assert.Equal(7, BRIDATODate.DateversJour(new DateTime(2024, 1, 7)));
            Assert.Equal(1, BRIDATODate.DateversJour(new DateTime(2024, 1, 8)));
            // 1800-01-02 maps to 2, so 1800-01-01 counts as day 1 and the time of day is
            // discarded; converting back returns midnight.
            Assert.Equal(2, BRIDATODate.DateVersEntier(new DateTime(1800, 1, 2, 10, 0, 0)));
            Assert.Equal(new DateTime(2023, 12, 31), BRIDATODate.EntierversDate(BRIDATODate.DateVersEntier(new DateTime(2023, 12, 31))));
            // 86400 seconds is one day after the epoch; converting to UTC keeps the check
            // independent of the local time zone.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), BRIDATODate.UnixTimeStampToDateTime(86400).ToUniversalTime());
        }

        [Fact]
        public void JoursDuMoisEtDebutDeSemaineSelonLaCulture()
        {
            // January 2024 starts on a Monday, so its second Monday is the 8th; any date in the
            // month selects that month.
            Assert.Equal(new DateTime(2024, 1, 8), BRIDATODate.RecupererNthOccurenceJourDansLeMois(new DateTime(2024, 1, 20), DayOfWeek.Monday, 2));
            // The last Friday of January 2024 is the 26th, because 2 February falls outside the
            // month.
            Assert.Equal(new DateTime(2024, 1, 26), BRIDATODate.RecupererDerniereOccurenceJourDansLeMois(new DateTime(2024, 1, 2), DayOfWeek.Friday));

            var culture = CultureInfo.CurrentCulture;
            try
            {
                // French weeks start on Monday, giving 8 January for Wednesday the 10th; en-US
                // weeks start on Sunday, giving the 7th.
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                Assert.Equal(new DateTime(2024, 1, 8), BRIDATODate.PremierJourDeLaSemaine(new DateTime(2024, 1, 10)));
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                Assert.Equal(new DateTime(2024, 1, 7), BRIDATODate.PremierJourDeLaSemaine(new DateTime(2024, 1, 10)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("1:90", true, 150)]
        [InlineData("8h30", false, 0)]
        [InlineData("a:30", false, 0)]
        [InlineData("", false, 0)]
        public void TryParseDureeTHMM(string chaine, bool attendu, int minutes)
        {
            // "1:90" reads as 1 hour plus 90 minutes, so 150 minutes, with no 59-minute cap.
            // Failed parses leave a zero duration.
            Assert.Equal(attendu, BRIDATODate.TryParseDureeTHMM(chaine, out TimeSpan duree));
            Assert.Equal(TimeSpan.FromMinutes(minutes), duree);
        }
    }
}
