/*
 * Checks the time helpers. They validate time strings in each Format and convert them to TimeSpan,
 * DateTime and real numbers of days, hours, minutes or seconds, and back to text. Invalid input
 * makes HeureValide return false and makes the conversions throw BRIDATOException.
 */
using System;
using BRIDATO.Util;
using Xunit;
using Format = BRIDATO.Util.BRIDATOHeure.Format;
using FormatDuree = BRIDATO.Util.BRIDATOHeure.FormatDuree;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOHeureTests
    {
        /// <summary>
        /// 143 is too short and 2430 has hour 24. 1460 and 143060 have 60 in the minute or second
        /// field, and 14a0 and 143059x9 hold a letter. HHHMM takes three hour digits: 12030 is 120
        /// h 30 and valid, 02360 fails on minute 60, and 120 is too short.
        /// </summary>
        [Theory]
        [InlineData("1430", Format.HHMM, true)]
        [InlineData("143", Format.HHMM, false)]
        [InlineData("2430", Format.HHMM, false)]
        [InlineData("1460", Format.HHMM, false)]
        [InlineData("143059", Format.HHMMSS, true)]
        [InlineData("143060", Format.HHMMSS, false)]
        [InlineData("14305999", Format.HHMMSSCC, true)]
        [InlineData("143059x9", Format.HHMMSSCC, false)]
        [InlineData("14a0", Format.HHMM, false)]
        [InlineData("12030", Format.HHHMM, true)]
        [InlineData("02360", Format.HHHMM, false)]
        [InlineData("120", Format.HHHMM, false)]
        [InlineData("", Format.HHMM, false)]
        public void HeureValide_DansChaqueFormat(string sHeure, Format format, bool attendu)
        {
            Assert.Equal(attendu, BRIDATOHeure.HeureValide(sHeure, format));
        }

        [Fact]
        public void ChaineVersTimeSpan_DureeSansLimiteHeureValidee()
        {
            // A duration has no 24-hour limit: 12030 in HHHMM is 120 hours 30 minutes, while
            // HeureToTimeSpan rejects 2500 as a time of day.
            Assert.Equal(new TimeSpan(120, 30, 0), BRIDATOHeure.DureeToTimeSpan("12030", Format.HHHMM));
            Assert.Equal(new TimeSpan(14, 30, 59), BRIDATOHeure.HeureToTimeSpan("143059", Format.HHMMSS));
            Assert.Equal(new TimeSpan(14, 30, 0), BRIDATOHeure.HeureToTimeSpan("1430", Format.HHMM));
            Assert.Throws<BRIDATOException>(() => BRIDATOHeure.HeureToTimeSpan("2500", Format.HHMM));
        }

        /// <summary>
        /// Six hours in each unit: 6/24 = 0.25 day, 6×60 = 360 minutes, 360×60 = 21600 seconds;
        /// each case is checked in both directions.
        /// </summary>
        [Theory]
        [InlineData(FormatDuree.Jours, 0.25)]
        [InlineData(FormatDuree.Heures, 6)]
        [InlineData(FormatDuree.Minutes, 360)]
        [InlineData(FormatDuree.Secondes, 21600)]
        public void TimeSpanEtReel_DansChaqueUnite(FormatDuree format, double reel)
        {
            Assert.Equal(reel, BRIDATOHeure.TimeSpanToReel(TimeSpan.FromHours(6), format));
            Assert.Equal(TimeSpan.FromHours(6), BRIDATOHeure.ReelToTimeSpan(reel, format));
        }

        [Fact]
        public void ReelEtTexte()
        {
            Assert.Equal("08:30", BRIDATOHeure.ReelVersHeure(8.5));
            // 7.999 h is 7 h 59.94 min, which rounds to 08:00 rather than truncating to 07:59.
            Assert.Equal("08:00", BRIDATOHeure.ReelVersHeure(7.999));
            Assert.Equal(8.5, BRIDATOHeure.HeureVersReel("08:30"));
            // 26.5 hours splits into 24 + 2 + 0.5, hence 1 day 2 hours 30 minutes; with Secondes,
            // 90 reads as 1 minute 30 seconds.
            Assert.Equal("1 jour 2 heures 30 minutes", BRIDATOHeure.ReelToString(26.5));
            Assert.Equal("1 minute 30 secondes", BRIDATOHeure.ReelToString(90, FormatDuree.Secondes));
        }

        [Fact]
        public void FormatEtDateTime()
        {
            var heure = new DateTime(2023, 12, 31, 14, 30, 5, 120);

            // A three-digit time gets a leading zero to reach four digits.
            Assert.Equal("0830", BRIDATOHeure.formatHeure("830"));
            Assert.Equal("1430", BRIDATOHeure.DateTimeToHeure(heure));
            Assert.Equal("143005", BRIDATOHeure.DateTimeToHeure(heure, Format.HHMMSS));
            // 120 milliseconds become 12 hundredths in the last two digits.
            Assert.Equal("14300512", BRIDATOHeure.DateTimeToHeure(heure, Format.HHMMSSCC));
            // The date part is the same fixed day in both cases; only the time of day comes from
            // the string.
            Assert.Equal(new DateTime(2000, 1, 1, 14, 30, 0), BRIDATOHeure.HeuretoDateTime("1430"));
            Assert.Equal(new DateTime(2000, 1, 1, 14, 30, 5), BRIDATOHeure.HeuretoDateTime("143005", Format.HHMMSS));
            // 2561 fails on hour 25 and minute 61; 14 is too short for HHMMSS.
            Assert.Throws<BRIDATOException>(() => BRIDATOHeure.HeuretoDateTime("2561"));
            Assert.Throws<BRIDATOException>(() => BRIDATOHeure.HeuretoDateTime("14", Format.HHMMSS));
        }

        [Fact]
        public void HHMMSSCC_GardeLesCentiemes()
        {
            // Hundredths are multiplied by ten to get milliseconds: 47 gives 470 ms, 75 gives 750
            // ms.
            Assert.Equal(new DateTime(2000, 1, 1, 8, 5, 9, 470), BRIDATOHeure.HeuretoDateTime("08050947", Format.HHMMSSCC));
            Assert.Equal(new TimeSpan(0, 14, 30, 15, 750), BRIDATOHeure.HeureToTimeSpan("14301575", Format.HHMMSSCC));
            Assert.Throws<BRIDATOException>(() => BRIDATOHeure.HeuretoDateTime("25050947", Format.HHMMSSCC));
        }
    }
}
