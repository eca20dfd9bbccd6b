/*
 * Builds a string table from a fixed default table, then overrides entries from a JSON culture
 * file in a folder that matches the current UI culture. If no such file matches, it overrides them
 * from a file saved earlier under the logger folder, provided that file records the same culture.
 * SaveCulture writes that saved file. Only default keys with non-blank string values are
 * overridden, and on failure the message is logged and the table built so far is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Pip.Util;

internal static class Localizer
{
	/// <summary>
	/// These keys are the only ones any override can replace, because ApplyStrings walks this key
	/// set.
	/// </summary>
	private static readonly Dictionary<string, string> English = new Dictionary<string, string>
	{
		[Messages.By()] = Messages.Cb(),
		[Messages.BZ()] = Messages.CC(),
		[Messages.Bz()] = Messages.Cc(),
		[Messages.bA()] = Messages.CD()
	};

	private static string KeptFile => Path.Combine(Logger.Folder, Messages.bV());

	public static Dictionary<string, string> LoadStrings(string folder)
	{
		// Overrides go into a copy, so the shared defaults are not modified.
		Dictionary<string, string> strings = new Dictionary<string, string>(English);
		string name = System.Globalization.CultureInfo.CurrentUICulture.Name;
		try
		{
			string cultureFile = FindCultureFile(Path.Combine(folder, Messages.U(), Messages.bv()), name);
			if (cultureFile != null)
			{
				using JsonDocument bundled = JsonDocument.Parse(File.ReadAllText(cultureFile));
				ApplyDocument(strings, bundled.RootElement);
			}
			else if (File.Exists(KeptFile))
			{
				using JsonDocument saved = JsonDocument.Parse(File.ReadAllText(KeptFile));
				// A file saved for "de-DE" is ignored when running under "fr-FR". The name
				// comparison ignores case.
				if (saved.RootElement.TryGetProperty(Messages.ao(), out var culture) && string.Equals(culture.GetString(), name, StringComparison.OrdinalIgnoreCase) && saved.RootElement.TryGetProperty(Messages.aO(), out var savedStrings))
				{
					ApplyStrings(strings, savedStrings);
				}
			}
		}
		catch (Exception ex)
		{
			Logger.AppendLog(Messages.bW() + ex.Message);
		}
		return strings;
	}

	public static void SaveCulture(string culture, JsonElement strings)
	{
		try
		{
			Directory.CreateDirectory(Logger.Folder);
			// Creating the folder first avoids a failed write when it is missing. Any error is
			// discarded.
			File.WriteAllText(KeptFile, JsonSerializer.Serialize(new SavedCulture<string, JsonElement>(culture, strings)));
		}
		catch
		{
		}
	}

	private static string FindCultureFile(string folder, string culture)
	{
		if (!Directory.Exists(folder))
		{
			return null;
		}
		List<string> names = Directory.GetFiles(folder, Messages.bw()).Select(Path.GetFileNameWithoutExtension).Where((string file) => file != null && file != Messages.ct())
			.ToList();
		string lower = culture.ToLowerInvariant();
		// Fixed culture prefixes map to set names. Otherwise an exact match on the culture name is
		// tried, then the part before the first hyphen: "fr-CA" with no fr-CA file uses fr.
		string chosen = ((!lower.StartsWith(Messages.bX()) && !lower.StartsWith(Messages.bx()) && !lower.StartsWith(Messages.bY()) && !lower.StartsWith(Messages.by())) ? (lower.StartsWith(Messages.bZ()) ? Messages.bz() : (names.FirstOrDefault((string file) => file.Equals(culture, StringComparison.OrdinalIgnoreCase)) ?? names.FirstOrDefault((string file) => file.Equals(lower.Split('-')[0], StringComparison.OrdinalIgnoreCase)))) : Messages.CA());
		// Mapped names must also exist among the files found.
		if (chosen == null || !names.Contains(chosen))
		{
			return null;
		}
		return Path.Combine(folder, chosen + Messages.Ca());
	}

	private static void ApplyDocument(Dictionary<string, string> strings, JsonElement root)
	{
		if (root.TryGetProperty(Messages.CB(), out var value))
		{
			ApplyStrings(strings, value);
		}
	}

	private static void ApplyStrings(Dictionary<string, string> strings, JsonElement source)
	{
		if (source.ValueKind != JsonValueKind.Object)
		{
			return;
		}
		foreach (string item in English.Keys.ToList())
		{
			// Missing, non-string or blank values keep the current text.
			if (source.TryGetProperty(item, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
			{
				strings[item] = value.GetString();
			}
		}
	}
}
