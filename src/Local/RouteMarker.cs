using System;
using System.IO;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local
{
	/// <summary>
	/// Accepts only logs/route.json holding exactly {"route":"cloud","need":&lt;allowed need&gt;}.
	/// It returns the need, or null with the reason in `why`.
	/// </summary>
	internal static class RouteMarker
	{
		public const int MaxBytes = 512;

		public static string Read(string jobDir, out string why)
		{
			DateTime? writtenUtc;
			return Read(jobDir, out why, out writtenUtc);
		}

		public static string Read(string jobDir, out string why, out DateTime? writtenUtc)
		{
			why = null;
			writtenUtc = null;
			string text;
			try
			{
				text = SafePath.Under(jobDir, "logs", "route.json");
			}
			catch (Exception)
			{
				why = "outside";
				return null;
			}
			byte[] array;
			int num;
			FileStream fileStream;
			try
			{
				fileStream = SafeRead.OpenRead(text, jobDir);
				try
				{
					writtenUtc = SafeRead.LastWriteUtc(fileStream);
					// Oversized files are rejected before allocating, which keeps the buffer and
					// the int cast small.
					if (fileStream.Length > MaxBytes)
					{
						why = "size";
						return null;
					}
					array = new byte[(int)fileStream.Length];
					num = 0;
					while (num < array.Length)
					{
						int num2 = fileStream.Read(array, num, array.Length - num);
						if (num2 <= 0)
						{
							break;
						}
						num += num2;
					}
					// A short read, or bytes beyond the initial length, counts as "size".
					if (num != array.Length || fileStream.ReadByte() != -1)
					{
						why = "size";
						return null;
					}
				}
				finally
				{
					if (fileStream != null)
					{
						fileStream.Dispose();
					}
				}
			}
			catch (SafeReadException ex)
			{
				why = ex.Why;
				return null;
			}
			catch (Exception)
			{
				why = "io";
				return null;
			}
			JsonObject jsonObject;
			try
			{
				jsonObject = StrictJson.ParseObject(StrictJson.DecodeUtf8(array), "route.json");
			}
			catch (FormatException)
			{
				why = "json";
				return null;
			}
			// Exactly two keys are required; any extra key rejects the marker.
			if (jsonObject.Count != 2 || !jsonObject.ContainsKey("route") || !jsonObject.ContainsKey("need"))
			{
				why = "keys";
				return null;
			}
			if (!string.Equals(jsonObject["route"] as string, "cloud", StringComparison.Ordinal))
			{
				why = "route";
				return null;
			}
			string text2 = jsonObject["need"] as string;
			if (text2 == null || !LocalConfig.RouteNeeds.Contains(text2))
			{
				why = "need";
				return null;
			}
			return text2;
		}
	}
}
