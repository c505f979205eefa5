/*
 * Downloads calendar text from a URL and reads it line by line through
 * BRIDATOFichierIni.BRIDATOMemoryStream; nested Calendar and Vevent types hold calendar and event
 * fields.
 */
using System;
using System.Net;

namespace BRIDATO.Util
{
	public class BRIDATOIcs
	{
		private Calendar mycalendar;
		public BRIDATOIcs()
		{			
		}
		public BRIDATOIcs(string url)
		{
			string result = "";
			using (WebClient webClient = new WebClient())
			{
				// DownloadString blocks until the whole response arrives and throws a WebException
				// on network or HTTP errors.
				result = webClient.DownloadString(url);
			}
			if (!string.IsNullOrEmpty(result))
			{
				BRIDATO.Util.BRIDATOFichierIni.BRIDATOMemoryStream MyStream = new BRIDATOFichierIni.BRIDATOMemoryStream(result);
				string sLine = MyStream.ReadLine();
				// Reading stops at the first null or empty line, so a blank line ends the loop
				// early.
				while (!string.IsNullOrEmpty(sLine))
				{
					sLine = MyStream.ReadLine();
				}
			}
		}

		public class Vevent
		{
			private string UID;
			private DateTime debut;
			private DateTime fin;
			private string objet;
			private string description;
			private string slieu;
			public Vevent() { }			
			
		}
		public class Calendar
		{
			private int iversion;
			private string calendar;
			private string name;
			private string description;
			private string timezone;
			private Vevent[] events;
			public Calendar() { }
			
		}
	}
}
