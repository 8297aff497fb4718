/*
 * Formats a DateTime as date, 'T' and 24-hour time, with K adding Z, an offset, or nothing
 * depending on Kind.
 */
using System;

namespace LormeDor.Front.Broniboy.BroniboyClient
{
	public static class DateTimeFormatter
	{
		public static string Format(DateTime time)
		{
			return time.ToString("yyyy-MM-ddTHH:mm:ssK");
		}
	}
}
