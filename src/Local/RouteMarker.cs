/*
 * Reads `logs/route.json` under a job directory and accepts it only if it is a small, exact JSON
 * object that routes to "cloud" with a known need. On success it returns the need. Otherwise it
 * returns null with `why` set to a short reason code.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace FenviZa.Client.Local
{
	internal static class RouteMarker
	{
		/// <summary>
		/// Files longer than this many bytes are rejected with "size".
		/// </summary>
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
			string path;
			try
			{
				// A path that cannot be resolved under the job directory yields "outside".
				path = SafePath.Under(jobDir, "logs", "route.json");
			}
			catch (Exception)
			{
				why = "outside";
				return null;
			}
			byte[] bytes;
			int got;
			FileStream fileStream;
			try
			{
				fileStream = SafeRead.OpenRead(path, jobDir);
				try
				{
					// Read before any check, so it is reported even when the content is later
					// rejected.
					writtenUtc = SafeRead.LastWriteUtc(fileStream);
					if (fileStream.Length > MaxBytes)
					{
						why = "size";
						return null;
					}
					bytes = new byte[(int)fileStream.Length];
					got = 0;
					while (got < bytes.Length)
					{
						int n = fileStream.Read(bytes, got, bytes.Length - got);
						if (n <= 0)
						{
							break;
						}
						got += n;
					}
					// A short read, or any byte past the expected length (the file grew while
					// being read), is treated as "size".
					if (got != bytes.Length || fileStream.ReadByte() != -1)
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
				jsonObject = StrictJson.ParseObject(StrictJson.DecodeUtf8(bytes), "route.json");
			}
			catch (FormatException)
			{
				why = "json";
				return null;
			}
			// Exactly two keys are allowed, `route` and `need`; any extra key is rejected.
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
			string need = jsonObject["need"] as string;
			// A non-string need, or one not in `LocalConfig.RouteNeeds`, yields "need".
			if (need == null || !LocalConfig.RouteNeeds.Contains(need))
			{
				why = "need";
				return null;
			}
			return need;
		}
	}
}
