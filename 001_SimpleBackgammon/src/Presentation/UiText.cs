using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace SimpleBackgammon.Presentation
{
	public static class UiText
	{
		// The single German family: these codes swap among themselves rather than
		// appearing as separate picker entries.
		public static readonly string[] GermanFamily =
			{ "de", "bar", "ber", "vmf", "hess", "ksh", "pfl", "nds", "sxu", "swg", "gsw", "wien" };

		private static readonly HashSet<string> germanFamilySet = new HashSet<string>(GermanFamily);

		[Serializable]
		private sealed class Catalog
		{
			public string Language = "";
			public Row[] Rows = Array.Empty<Row>();
		}

		[Serializable]
		private sealed class Row
		{
			public string Key = "";
			public string Value = "";
		}

		private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
		private static readonly Dictionary<string, HashSet<string>> translationsByKey = new Dictionary<string, HashSet<string>>();

		private static string[] codes;
		private static string[] names;
		private static bool[] rightToLeftByIndex;

		// Languages.xml is the single source of truth: which languages exist, their
		// endonyms, their writing direction, and the picker. Nothing else in this
		// class names a language; the UI strings are only the JSON rows under
		// Runtime/Resources/UIStrings/<code>.json.
		private static void LoadLanguages()
		{
			// Languages.xml is read once; later changes to the asset are not picked up.
			if(codes != null)
				return;
			TextAsset languages = Resources.Load<TextAsset>("Languages");
			if(languages == null)
				throw new InvalidOperationException("Missing Languages.xml");
			XElement[] entries = XDocument.Parse(languages.text).Root.Elements("Language").ToArray();
			codes = entries.Select(e => (string)e.Attribute("Code")).ToArray();
			names = entries.Select(e => (string)e.Attribute("Name")).ToArray();
			// Only the exact attribute text "true" marks a right-to-left language; a missing
			// attribute means left-to-right.
			rightToLeftByIndex = entries.Select(e => (string)e.Attribute("Rtl") == "true").ToArray();
		}

		public static string[] Codes { get { LoadLanguages(); return codes; } }
		public static string[] Names { get { LoadLanguages(); return names; } }

		public static bool IsGermanDialect(string code)
		{
			return germanFamilySet.Contains(code);
		}

		// The top-level picker: every code except the German dialects, with the
		// whole German family shown as a single "Deutsch" row.
		public static (List<string> codes, List<string> names) TopLevelPicker()
		{
			LoadLanguages();
			List<string> pickerCodes = new List<string>();
			List<string> pickerNames = new List<string>();
			for(int i = 0; i < codes.Length; i++)
			{
				// "de" is itself in the family, so it stays as the one entry standing for all the
				// dialects; every other family code is skipped here.
				if(germanFamilySet.Contains(codes[i]) && codes[i] != "de")
					continue;
				pickerCodes.Add(codes[i]);
				pickerNames.Add(codes[i] == "de" ? "Deutsch" : names[i]);
			}
			return (pickerCodes, pickerNames);
		}

		// The German picker: the family in a fixed order, each with its endonym.
		public static (List<string> codes, List<string> names) DialectPicker()
		{
			LoadLanguages();
			List<string> familyNames = GermanFamily
				.Select(c => names[Array.IndexOf(codes, c)])
				.ToList();
			return (GermanFamily.ToList(), familyNames);
		}

		public static int Index { get; private set; }

		public static string Language { get { return Codes[Index]; } }

		// Read from Languages.xml.
		public static bool RightToLeft { get { LoadLanguages(); return rightToLeftByIndex[Index]; } }

		// A value region inside RTL continuous text, bracketed as an isolate so the
		// value keeps its internal left-to-right order instead of being mirrored with
		// its neighbours.
		public static string Ltr(string value)
		{
			// Wraps the value in U+2066 LEFT-TO-RIGHT ISOLATE and U+2069 POP DIRECTIONAL ISOLATE,
			// so in "Runde 3/15" the digits keep their order; in left-to-right languages the value
			// is returned unchanged.
			return RightToLeft ? '\u2066' + value + '\u2069' : value;
		}

		private static Catalog LoadCatalog(string code)
		{
			TextAsset asset = Resources.Load<TextAsset>("UIStrings/" + code);
			if(asset == null)
				throw new InvalidOperationException("Missing UIStrings/" + code + ".json");
			return JsonUtility.FromJson<Catalog>(asset.text);
		}

		public static void Select(string code)
		{
			LoadLanguages();
			// An unknown code falls back to English, and if English is also absent, to the first
			// listed language, so Index is never negative after Select.
			Index = Array.IndexOf(codes, code);
			if(Index < 0)
				Index = Array.IndexOf(codes, "en");
			if(Index < 0)
				Index = 0;
			// Cleared before loading so keys present only in the previous language do not linger;
			// a missing catalog file throws after the clear and leaves the table empty.
			strings.Clear();
			foreach(Row row in LoadCatalog(codes[Index]).Rows)
				strings[row.Key] = row.Value;
		}

		// True when the value is the key itself or any language's value for the key.
		public static bool IsTranslation(string key, string value)
		{
			if(value == key)
				return true;
			// Scanning every catalog is costly, so the set of values per key is cached for the
			// life of the process, including the empty set for unknown keys.
			if(!translationsByKey.TryGetValue(key, out HashSet<string> values))
			{
				LoadLanguages();
				values = new HashSet<string>();
				foreach(string requestedCode in codes)
				{
					foreach(Row row in LoadCatalog(requestedCode).Rows)
						if(row.Key == key)
							values.Add(row.Value);
				}
				translationsByKey[key] = values;
			}
			return values.Contains(value);
		}

		public static string T(string key)
		{
			// A missing key, or a call before any Select, returns the key itself; null passes
			// through as null.
			return key != null && strings.TryGetValue(key, out string value) ? value : key;
		}
	}
}
