/*
 * Writes an object as JSON by serializing into a .temp sibling, moving any existing target aside
 * to .original, then moving the temp file into the target path.
 */
using System.IO;
using Newtonsoft.Json;

namespace Pridavex.SB.VSAInterop.Synchronization
{
	public class AtomicSerializer
	{
		internal static string GetTempPathFor(string filePath)
		{
			return filePath + ".temp";
		}

		internal static string GetPlaceholderPathFor(string filePath)
		{
			return filePath + ".original";
		}

		public static void SerializeToJson(string filePath, object objectToSerialize)
		{
			string tempPath = GetTempPathFor(filePath);
			string placeholderPath = GetPlaceholderPathFor(filePath);

			var serializer = new JsonSerializer();
			using (var writer = new StreamWriter(tempPath, false))
			using (var jsonWriter = new JsonTextWriter(writer))
			{
				serializer.Serialize(jsonWriter, objectToSerialize);
			}

			try
			{
				File.Delete(placeholderPath);
				if (File.Exists(filePath))
				{
					File.Move(filePath, placeholderPath);
				}

				try
				{
					File.Move(tempPath, filePath);
				}
				finally
				{
					// If the final move failed, the old file is moved back from .original, so the
					// target keeps its previous content.
					if (!File.Exists(filePath) && File.Exists(placeholderPath))
					{
						File.Move(placeholderPath, filePath);
					}
				}
			}
			finally
			{
				File.Delete(tempPath);
			}

			try
			{
				// Failure to remove the backup is ignored because the new file is already in
				// place.
				File.Delete(placeholderPath);
			}
			catch
			{
			}
		}
	} // AtomicSerializer class.
} // Pridavex.SB.VSAInterop.Synchronization namespace.
