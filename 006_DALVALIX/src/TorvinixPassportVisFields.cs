using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DALVALIX;

/// <summary>
/// Field extraction for the Romanian passport visual inspection zone (VIZ),
/// used by the Torvinix SDK path. The SDK returns the VIZ as OCR lines. Each
/// field is found through its label, including its short two-language
/// variants. Only values printed in this VIZ are returned: nothing is read
/// from other fields or from the chip.
/// </summary>
internal static class TorvinixPassportVisFields
{
	private static readonly string[] BirthPlaceLabels =
	[
		"LOCUL NASTERII", "LOC NASTERE", "PLACE OF BIRTH", "LIEU DE NAISSANCE"
	];

	private static readonly string[] AuthorityLabels =
	[
		// Partial forms as well, since OCR does not always recover the full
		// "AUTORITATEA EMITENTA" label.
		"AUTORITATEA", "AUTORITATE", "AUTHORITY", "AUTORITE", "EMITENTA"
	];

	private static readonly string[] IssueLabels =
	[
		// Short ("ELIBERARII", "EMITERII") because OCR may drop the start of
		// the Romanian label.
		"DATA ELIBERARII", "DATA EMITERII", "DATE OF ISSUE", "DATE DE DELIVRANCE", "DELIVRANCE",
		"ELIBERARII", "EMITERII"
	];

	/// <summary>
	/// Every other field label present on the VIZ. A value must not run into
	/// whichever of these appears next on the same OCR line.
	/// </summary>
	private static readonly string[] OtherLabels =
	[
		"NUME", "SURNAME", "NOM", "PRENUME", "GIVEN NAMES", "PRENOMS", "CETATENIE", "NATIONALITY",
		"NATIONALITE", "DATA NASTERII", "DATE OF BIRTH", "DATE DE NAISSANCE", "SEXUL", "SEX",
		"SEXE", "DATA EXPIRARII", "DATE OF EXPIRY", "EXPIRATION", "PASAPORT", "PASSPORT", "ROMANIA",
		"ROUMANIE", "TIPUL", "TYPE", "COD", "CODE", "SERIA", "NUMARUL", "CNP", "SEMNATURA", "SIGNATURE", "TITULARULUI",
	];

	/// <summary>
	/// A numeric DD.MM.YYYY date; dot, dash, slash or space may separate the parts.
	/// </summary>
	private static readonly Regex DateRegex = new(@"(\d{2})\s*[.\-/ ]\s*(\d{2})\s*[.\-/ ]\s*(\d{4})", RegexOptions.Compiled);

	/// <summary>
	/// A date written with a three-letter month name, such as "12.MAR.2023" or
	/// "12 MAR/MAR 2023", which <see cref="DateRegex"/> never matches, since it
	/// expects a numeric month.
	/// </summary>
	private static readonly Regex MonthNameDateRegex =
		new(@"\b(\d{1,2})\s*[.\-]?\s*([A-Z]{3})\s*(?:/\s*[A-Z]{3}\s*)?[.\-]?\s*(\d{4}|\d{2})\b", RegexOptions.Compiled);

	/// <summary>
	/// Month abbreviations in Romanian, English and French spelling.
	/// </summary>
	private static readonly Dictionary<string, int> MonthAbbreviations = new(StringComparer.Ordinal)
	{
		["IAN"] = 1, ["JAN"] = 1, ["FEB"] = 2, ["FEV"] = 2, ["MAR"] = 3, ["APR"] = 4, ["AVR"] = 4,
		["MAI"] = 5, ["MAY"] = 5, ["IUN"] = 6, ["JUN"] = 6, ["JUI"] = 6, ["IUL"] = 7, ["JUL"] = 7,
		["AUG"] = 8, ["AOU"] = 8, ["SEP"] = 9, ["SEPT"] = 9, ["OCT"] = 10, ["NOI"] = 11, ["NOV"] = 11,
		["DEC"] = 12,
	};

	/// <summary>
	/// Label phrases of the VIZ, used to recognise a value that is really
	/// another field's label read approximately by OCR.
	/// </summary>
	private static readonly string[] LabelPhrases =
	[
		"LOCUL NASTERII", "LOC NASTERE", "PLACE OF BIRTH", "LIEU DE NAISSANCE", "NAISSANCE",
		"AUTORITATEA EMITENTA", "AUTORITATEA", "AUTHORITY", "AUTORITE", "DATA ELIBERARII",
		"DATA EMITERII", "DATE OF ISSUE", "DATE DE DELIVRANCE", "DELIVRANCE", "DATA EXPIRARII",
		"DATE OF EXPIRY", "DATE D EXPIRATION", "EXPIRATION", "DATA NASTERII", "DATE OF BIRTH",
		"DATE DE NAISSANCE", "NUMELE", "SURNAME", "PRENUMELE", "GIVEN NAMES", "PRENOMS",
		"CETATENIA", "NATIONALITY", "NATIONALITE", "CITOYENNETE", "SEMNATURA TITULARULUI",
		"HOLDER S SIGNATURE", "SIGNATURE DU TITULAIRE", "SIGNATURE", "TITULAIRE", "TITULARULUI",
		"CODUL NUMERIC PERSONAL", "PERSONAL NO", "CODUL TARII", "COUNTRY CODE", "CODE DU PAYS",
		"PASAPORT", "PASSPORT", "ROMANIA", "ROUMANIE",
	];

	/// <summary>
	/// A two-digit year resolved against the current century. <c>DD.MM.YYYY</c>
	/// on the visual side is always four digits, so anything below 100 has come
	/// from the month-name form.
	/// </summary>
	private static int ResolveYear(int year)
	{
		if (year >= 100)
		{
			return year;
		}

		int pivot = DateTime.Today.Year % 100 + 20;
		return year <= pivot ? 2000 + year : 1900 + year;
	}

	/// <summary>
	/// Uppercase, with whitespace collapsed. Diacritics are stripped too —
	/// OCR output is inconsistent about them and a strict comparison would
	/// silently miss otherwise-good lines.
	/// </summary>
	internal static string Normalize(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
		{
			return string.Empty;
		}

		StringBuilder sb = new(line.Length);
		foreach (char c in line.Normalize(NormalizationForm.FormD))
		{
			if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
			{
				continue;
			}

			sb.Append(char.ToUpperInvariant(c));
		}

		string text = sb.ToString().Replace('Ș', 'S').Replace('Ş', 'S').Replace('Ț', 'T').Replace('Ţ', 'T');
		return Regex.Replace(text, @"\s+", " ").Trim();
	}

	/// <summary>
	/// <see cref="Normalize"/> keeps spaces, which is right for display but
	/// wrong for fuzzy comparison — a dropped space there changes the edit
	/// distance of the whole phrase.
	/// </summary>
	private static string LabelKey(string text)
		=> Regex.Replace(text, @"[^A-Z0-9]", "");

	private static int EditDistance(string a, string b)
	{
		if (a.Length == 0)
		{
			return b.Length;
		}

		if (b.Length == 0)
		{
			return a.Length;
		}

		int[] previous = new int[b.Length + 1];
		int[] current = new int[b.Length + 1];
		for (int j = 0; j <= b.Length; j++)
		{
			previous[j] = j;
		}

		for (int i = 1; i <= a.Length; i++)
		{
			current[0] = i;
			for (int j = 1; j <= b.Length; j++)
			{
				int cost = a[i - 1] == b[j - 1] ? 0 : 1;
				current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
			}

			(previous, current) = (current, previous);
		}

		return previous[b.Length];
	}

	/// <summary>
	/// True when the value looks like the label of another field rather than
	/// real data. A phrase matches when either one contains the other, or when
	/// the lengths are close and the edit distance is small enough.
	/// </summary>
	internal static bool LooksLikeLabel(string value)
	{
		string key = LabelKey(value);
		if (key.Length < 4)
		{
			return false;
		}

		foreach (string phrase in LabelPhrases)
		{
			string phraseKey = LabelKey(phrase);
			if (phraseKey.Length < 4)
			{
				continue;
			}

			if (key.Contains(phraseKey, StringComparison.Ordinal) || phraseKey.Contains(key, StringComparison.Ordinal))
			{
				return true;
			}

			int longest = Math.Max(phraseKey.Length, key.Length);
			if (Math.Abs(phraseKey.Length - key.Length) > longest * 0.4)
			{
				continue;
			}

			if (EditDistance(key, phraseKey) <= Math.Max(2, (int)Math.Round(longest * 0.34)))
			{
				return true;
			}
		}

		return false;
	}

	private static bool HasLabel(string normalized, string[] labels)
		=> labels.Any(label => normalized.Contains(label, StringComparison.Ordinal));

	private static string AfterLabel(string normalized, string[] labels)
	{
		string best = string.Empty;
		foreach (string label in labels)
		{
			int index = normalized.IndexOf(label, StringComparison.Ordinal);
			if (index < 0)
			{
				continue;
			}

			string suffix = normalized[(index + label.Length)..];
			suffix = Regex.Replace(suffix, @"^[\s:/|\-\.]+", "");
			foreach (string other in BirthPlaceLabels.Concat(AuthorityLabels).Concat(IssueLabels).Concat(OtherLabels))
			{
				int cut = suffix.IndexOf(other, StringComparison.Ordinal);
				if (cut >= 0)
				{
					suffix = suffix[..cut];
				}
			}

			suffix = suffix.Trim(' ', ':', '/', '|', '-', '.');
			if (suffix.Length > best.Length)
			{
				best = suffix;
			}
		}

		return best;
	}

	/// <summary>
	/// Strips OCR noise: a leading ordinal ("1." / "2)"), a lone leading
	/// letter, any following label, and a lone trailing letter. The
	/// leading-ordinal strip deliberately requires a separator rather than
	/// allowing any whitespace.
	/// </summary>
	internal static string CleanValue(string raw)
	{
		string value = raw.Trim(' ', ':', '/', '|', '-', '.');
		// A lone uppercase letter in front of the real value is dropped.
		value = Regex.Replace(value, @"^\d{1,2}\s*[.)\]]\s*", "");
		value = Regex.Replace(value, @"^[A-Z]\s+(?=[A-Z]{2})", "");
		foreach (string other in BirthPlaceLabels.Concat(AuthorityLabels).Concat(IssueLabels).Concat(OtherLabels))
		{
			int index = value.IndexOf(other, StringComparison.Ordinal);
			if (index > 0)
			{
				value = value[..index];
			}
		}

		// The same thing at the end: a lone trailing letter is dropped.
		value = Regex.Replace(value, @"\s+[A-Z]$", "");
		return Regex.Replace(value, @"\s+", " ").Trim(' ', ':', '/', '|', '-', '.');
	}

	internal static bool ValueAcceptable(string value)
	{
		if (value.Length < 3 || value.Length > 40)
		{
			return false;
		}

		if (!Regex.IsMatch(value, @"^[A-Z][A-Z0-9 .,\-]*$"))
		{
			return false;
		}

		int letters = value.Count(char.IsLetter);
		if (letters < 3)
		{
			return false;
		}

		if (value.Count(char.IsDigit) > letters)
		{
			return false;
		}

		if (HasLabel(value, OtherLabels))
		{
			return false;
		}

		// A fuzzy-approximate read of another label, which the containment
		// check above missed.
		if (LooksLikeLabel(value))
		{
			return false;
		}

		if (value.Contains('<'))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Value after the first line matching any label, falling back to the next
	/// few lines when the label sits on its own line.
	/// </summary>
	private static string FindValue(IReadOnlyList<string> normalized, string[] labels)
	{
		for (int i = 0; i < normalized.Count; i++)
		{
			if (!HasLabel(normalized[i], labels))
			{
				continue;
			}

			string value = CleanValue(AfterLabel(normalized[i], labels));
			if (ValueAcceptable(value))
			{
				return value;
			}

			for (int look = 1; look <= 5 && i + look < normalized.Count; look++)
			{
				string next = normalized[i + look];
				bool crossesField = (!ReferenceEquals(labels, BirthPlaceLabels) && HasLabel(next, BirthPlaceLabels))
					|| (!ReferenceEquals(labels, AuthorityLabels) && HasLabel(next, AuthorityLabels))
					|| (!ReferenceEquals(labels, IssueLabels) && HasLabel(next, IssueLabels))
					|| HasLabel(next, OtherLabels);
				string candidate = CleanValue(next);
				if (candidate.Length > 0 && ValueAcceptable(candidate))
				{
					return candidate;
				}

				if (crossesField)
				{
					break;
				}
			}
		}

		return string.Empty;
	}

	private static List<(DateTime Date, int LineIndex)> FindDates(IReadOnlyList<string> normalized)
	{
		List<(DateTime Date, int LineIndex)> all = [];
		for (int lineIndex = 0; lineIndex < normalized.Count; lineIndex++)
		{
			foreach (Match match in DateRegex.Matches(normalized[lineIndex]))
			{
				string text = $"{match.Groups[1].Value}.{match.Groups[2].Value}.{match.Groups[3].Value}";
				if (DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
				{
					all.Add((date, lineIndex));
				}
			}

			foreach (Match match in MonthNameDateRegex.Matches(normalized[lineIndex]))
			{
				if (!MonthAbbreviations.TryGetValue(match.Groups[2].Value, out int month))
				{
					continue;
				}

				if (!int.TryParse(match.Groups[1].Value, out int day) || day < 1 || day > 31)
				{
					continue;
				}

				if (!int.TryParse(match.Groups[3].Value, out int rawYear))
				{
					continue;
				}

				int year = ResolveYear(rawYear);
				if (year < 1900 || year > 2100)
				{
					continue;
				}

				if (day > DateTime.DaysInMonth(year, month))
				{
					continue;
				}

				all.Add((new DateTime(year, month, day), lineIndex));
			}
		}

		return all;
	}

	/// <summary>
	/// The issue date is a plausible date on the "data eliberarii/emiterii"
	/// label line or up to two lines below it. If there is none, falls back to
	/// any plausible date — one that is neither this passport's own birth date
	/// nor its expiry date and lies between them — but only when exactly one
	/// such date exists, so a genuinely ambiguous page still yields nothing
	/// rather than a coin-flip.
	/// </summary>
	private static DateTime FindIssueDate(IReadOnlyList<string> normalized, DateTime birth, DateTime expiry)
	{
		bool IsIdentityDate(DateTime d) =>
			(birth != default && d.Date == birth.Date) || (expiry != default && d.Date == expiry.Date);

		bool IsCandidate(DateTime d) =>
			!IsIdentityDate(d)
			&& !(birth != default && d.Date <= birth.Date)
			&& !(expiry != default && d.Date >= expiry.Date)
			&& !(expiry != default && d.Date < expiry.Date.AddYears(-15))
			&& d.Date <= DateTime.Today;

		List<(DateTime Date, int LineIndex)> dates = FindDates(normalized);
		if (dates.Count == 0)
		{
			return default;
		}

		for (int i = 0; i < normalized.Count; i++)
		{
			if (!HasLabel(normalized[i], IssueLabels))
			{
				continue;
			}

			foreach ((DateTime date, int lineOfDate) in dates)
			{
				if (lineOfDate >= i && lineOfDate <= i + 2 && IsCandidate(date))
				{
					return date;
				}
			}
		}

		List<DateTime> candidates = dates.Select(d => d.Date).Where(IsCandidate).Distinct().ToList();
		return candidates.Count == 1 ? candidates[0] : default;
	}

	/// <param name="rawLines">VIZ OCR lines, in page order — they are normalized here.</param>
	/// <param name="birth">MRZ date of birth, to exclude it from issue date candidates — pass <c>default</c> when unknown.</param>
	/// <param name="expiry">MRZ expiry date, to exclude it from issue date candidates — pass <c>default</c> when unknown.</param>
	/// <param name="surname">MRZ surname, to reject a value that merely repeats the holder's own name.</param>
	/// <param name="givenNames">MRZ given names, as above.</param>
	internal static TorvinixVisFields Parse(IReadOnlyList<string> rawLines, DateTime birth, DateTime expiry,
		string surname, string givenNames)
	{
		List<string> normalized = rawLines.Select(Normalize).Where(l => l.Length > 0).ToList();
		TorvinixVisFields fields = new();
		if (normalized.Count == 0)
		{
			return fields;
		}

		// A value that is (part of) the holder's own name, or contains it, is
		// not taken as a field value.
		string identity = Normalize(string.Concat(surname, " ", givenNames));
		bool IsIdentityLine(string value) =>
			value.Length > 0 && identity.Length > 0 && (identity.Contains(value, StringComparison.Ordinal) || value.Contains(identity, StringComparison.Ordinal));

		string place = FindValue(normalized, BirthPlaceLabels);
		if (place.Length > 0 && !IsIdentityLine(place))
		{
			// Birth place and county may share one value: "<place>, JUD. <county>"
			// (JUD is Judet).
			Match county = Regex.Match(place, @"^(.*?)[\s,]+JUD\.?\s*(.+)$");
			if (county.Success)
			{
				fields.BirthPlace = county.Groups[1].Value.Trim();
				fields.BirthCounty = county.Groups[2].Value.Trim();
			}
			else
			{
				fields.BirthPlace = place;
			}
		}

		string authority = FindValue(normalized, AuthorityLabels);
		if (authority.Length > 0 && !IsIdentityLine(authority))
		{
			fields.Authority = authority;
		}

		fields.IssueDate = FindIssueDate(normalized, birth, expiry);

		return fields;
	}
}
