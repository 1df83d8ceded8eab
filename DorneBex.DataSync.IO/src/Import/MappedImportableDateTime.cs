/*
 * Maps one or more source fields onto a date/time trait. With one field, the record's parsed
 * DateTime for that field is yielded, and a warning carrying the raw text is raised if parsing
 * fails. With several fields, ParseMultiple picks the first field whose name contains the word
 * "date" and the first that contains "time", then merges their values. MatchesParseableField uses
 * the same two patterns. At most one value is yielded per record.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Represents a date and/or time field that came from a source system.
/// </summary>
public class MappedImportableDateTime : MappedImportableField
{
	/// <summary>
	/// Constructs a new instance of <see cref="MappedImportableDateTime"/>.
	/// </summary>
	/// <param name="trait">The DataSync trait that the source field is mapped to.</param>
	/// <param name="sourceFields">The source fields that are being mapped from.</param>
	/// <exception cref="ArgumentException">Thrown if no source fields are provided.</exception>
	public MappedImportableDateTime(Trait trait, params ImportableField[] sourceFields) : base(trait, sourceFields)
	{
		if (sourceFields.Length == 0)
			throw new ArgumentException("At least one source field must be provided");
	}

	/// <summary>
	/// Matches "date" only where no letter or digit sits on either side, ignoring case. "Start
	/// Date" and "date_time" match, but "Update" does not.
	/// </summary>
	private static readonly Regex DateRegex = new Regex(@"(?<![\p{L}\p{N}])date(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static readonly Regex TimeRegex = new Regex(@"(?<![\p{L}\p{N}])time(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Returns <see langword="true"/> if a field is one that can usually be parsed as a date and or time value.
	/// </summary>
	public static bool MatchesParseableField(ImportableField importableField) => DateRegex.IsMatch(importableField.Name) || TimeRegex.IsMatch(importableField.Name);

	/// <inheritdoc/>
	public override async IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(IParsedFieldImportableRecord record)
	{
		if (SourceFields.Count == 1)
		{
			ParsedFieldValue<DateTime>? date;
			// Only the first parsed value is used. If there is none, the method yields nothing and
			// falls through to the warning.
			if ((date = await record.GetDateTime(SourceFields[0], Warn).FirstOrDefaultAsync().ConfigureAwait(false)) is not null)
			{
				yield return date;
				yield break;
			}
			else
			{
				// The raw text is read only to build the warning, so a missing or empty value
				// stays silent.
				var final = await record.GetString(SourceFields[0]).FirstOrDefaultAsync().ConfigureAwait(false);
				if (!string.IsNullOrEmpty(final?.SimpleTextValue))
					Warn($"The date/time value could not be interpreted from the input \"{final.SimpleTextValue}\"");
			}
		}
		else
		{
			var date = await ParseMultiple(record).ConfigureAwait(false);
			if (date is not null)
			{
				yield return date;
				yield break;
			}
		}
	}

	private async Task<ParsedFieldValue<DateTime>?> ParseMultiple(IParsedFieldImportableRecord record)
	{
		// A field whose name matches both patterns, such as "Date Time", is used as both the date
		// field and the time field.
		var dateField = SourceFields.FirstOrDefault(s => DateRegex.IsMatch(s.Name));
		var timeField = SourceFields.FirstOrDefault(s => TimeRegex.IsMatch(s.Name));

		if (dateField is null && timeField is null)
			throw new ImportException("Could not find the date or time values");
		else if (dateField is null)
			throw new ImportException("Could not find the date value");
		else if (timeField is null)
			throw new ImportException("Could not find the time value");

		var date = await record.GetDateTime(dateField, Warn).FirstOrDefaultAsync().ConfigureAwait(false);
		var time = await record.GetDateTime(timeField, Warn).FirstOrDefaultAsync().ConfigureAwait(false);

		// If both parts fail, the record is aborted. If only one fails, a warning is raised and
		// the other part is still used.
		if (date is null && time is null)
		{
			var dateString = await record.GetString(dateField).FirstOrDefaultAsync().ConfigureAwait(false);
			var timeString = await record.GetString(timeField).FirstOrDefaultAsync().ConfigureAwait(false);
			throw new ImportException($"The date/time could not be interpreted from the values \"{dateString?.SimpleTextValue}/{timeString?.SimpleTextValue}\"");
		}
		else if (date is null)
		{
			var dateString = await record.GetString(dateField).FirstOrDefaultAsync().ConfigureAwait(false);
			Warn("The date could not be interpreted from the value \"" + dateString?.SimpleTextValue + "\"");
		}
		else if (time is null)
		{
			var timeString = await record.GetString(timeField).FirstOrDefaultAsync().ConfigureAwait(false);
			Warn("The time could not be interpreted from the value \"" + timeString?.SimpleTextValue + "\"");
		}

		DateTime merged;
		// Only the day comes from the date value and only the time of day comes from the time
		// value, so any time on the date value is dropped.
		if (date is not null && time is not null)
			merged = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, time.Value.Hour, time.Value.Minute, time.Value.Second, time.Value.Millisecond);
		else if (date is not null)
			merged = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day);
		else
		{
			// A time-only value is placed on the local current day.
			var now = DateTime.Now;
			merged = new DateTime(now.Year, now.Month, now.Day, time!.Value.Hour, time.Value.Minute, time.Value.Second, time.Value.Millisecond);
		}

		// Joins the two raw texts with a space. Trim removes the stray space when one side is
		// null.
		return new ParsedFieldValue<DateTime>(merged, (date?.SimpleTextValue + " " + time?.SimpleTextValue).Trim());
	}
}
