/*
 * Gathers the errors and warnings raised during an import, keyed by the source and record they
 * belong to. ImportMessageHelper keeps stacks of open source and record scopes. SetSource and
 * SetRecord push a descriptor and return a disposable that pops it. Each Add call tags its message
 * with the innermost open scopes and passes it to an ImportMessageCollection. The collection keeps
 * one message list per identifier, drops repeated errors, raises Error for each new one, and
 * answers queries that match sources and records by descriptor, id or name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.DataSync.IO.Import
{
	internal sealed class ImportMessageHelper
	{
		private readonly ImportMessageCollection _messageCollection;

		public ImportMessageHelper(ImportMessageCollection messageCollection)
		{
			_messageCollection = messageCollection;
		}

		public void AddError(string message, Exception error = null)
		{
			_messageCollection.AddError(GetCurrentIdentifier(), message, error);
		}

		/// <summary>
		/// Uses the exception's own text as the message, so error must not be null because its
		/// Message is read here.
		/// </summary>
		public void AddError(Exception error)
		{
			_messageCollection.AddError(GetCurrentIdentifier(), error.Message, error);
		}

		public void AddWarning(string message)
		{
			_messageCollection.AddWarning(GetCurrentIdentifier(), message);
		}

		/// <summary>
		/// Inserts the descriptor at index 0 so it is the current record until the returned handle
		/// is disposed. Nested scopes therefore resolve innermost first. If the same descriptor was
		/// pushed twice, disposal removes the first equal entry, which is the newest one.
		/// </summary>
		public IDisposable SetRecord(ImportableRecordDescriptor recordDescriptor)
		{
			_records.Insert(0, recordDescriptor);
			return System.Reactive.Disposables.Disposable.Create(() => { _records.Remove(recordDescriptor); });
		}

		/// <summary>
		/// Stacks sources the same way SetRecord stacks records. The two stacks are independent, so
		/// closing a source scope leaves any open record scope in place.
		/// </summary>
		public IDisposable SetSource(ImportableSourceDescriptor sourceDescriptor)
		{
			_sources.Insert(0, sourceDescriptor);
			return System.Reactive.Disposables.Disposable.Create(() => { _sources.Remove(sourceDescriptor); });
		}

		private ImportMessageIdentifier GetCurrentIdentifier()
		{
			// With no open scope both parts are null, which PrintMembers handles.
			return new ImportMessageIdentifier(_sources.FirstOrDefault(), _records.FirstOrDefault());
		}

		/// <summary>
		/// Scope stacks ordered newest first; GetCurrentIdentifier reads only the head of each.
		/// </summary>
		private readonly List<ImportableRecordDescriptor> _records = new List<ImportableRecordDescriptor>();
		private readonly List<ImportableSourceDescriptor> _sources = new List<ImportableSourceDescriptor>();
	}

	public record ImportErrorMessage(ImportMessageIdentifier Identifier, string Message, Exception Exception);

	public record ImportWarningMessage(ImportMessageIdentifier Identifier, string Message);

	/// <summary>
	/// Used as a dictionary key with record value equality, so identifiers built from equal source
	/// and record descriptors share one message list.
	/// </summary>
	public record ImportMessageIdentifier(ImportableSourceDescriptor Source, ImportableRecordDescriptor Record)
	{
		/// <summary>
		/// Replaces the generated member list used by ToString. A source named A with record B
		/// prints as "ImportMessageIdentifier { A -&gt; B }", and with no record the arrow part is
		/// left out.
		/// </summary>
		protected virtual bool PrintMembers(System.Text.StringBuilder stringBuilder)
		{
			stringBuilder.Append(Source?.Name);
			if (Record is not null)
			{
				stringBuilder.Append($" -> {Record.Name}");
			}

			return true;
		}
	}

	public class ImportMessageCollection
	{
		private readonly Dictionary<ImportMessageIdentifier, List<ImportErrorMessage>> _errors = new Dictionary<ImportMessageIdentifier, List<ImportErrorMessage>>();

		private readonly Dictionary<ImportMessageIdentifier, List<ImportWarningMessage>> _warnings = new Dictionary<ImportMessageIdentifier, List<ImportWarningMessage>>();

		public event EventHandler<ImportErrorMessage> Error;

		/// <summary>
		/// Lazy sequence over all lists; enumerating it while messages are being added throws,
		/// because the dictionary or a list changes underneath.
		/// </summary>
		public IEnumerable<ImportErrorMessage> Errors
		{
			get
			{
				return FlattenErrors(_errors);
			}
		}

		public bool HasErrors
		{
			// Checks list counts rather than keys, so an identifier whose list is empty does not
			// count as having errors.
			get { return _errors.Any(x => x.Value.Count > 0); }
		}

		public bool HasWarnings
		{
			get { return _warnings.Any(x => x.Value.Count > 0); }
		}

		public IEnumerable<ImportWarningMessage> Warnings
		{
			get
			{
				return FlattenWarnings(_warnings);
			}
		}

		private static IEnumerable<ImportErrorMessage> FlattenErrors(IEnumerable<KeyValuePair<ImportMessageIdentifier, List<ImportErrorMessage>>> errors)
		{
			return errors.SelectMany(w => w.Value);
		}

		private static IEnumerable<ImportWarningMessage> FlattenWarnings(IEnumerable<KeyValuePair<ImportMessageIdentifier, List<ImportWarningMessage>>> warnings)
		{
			return warnings.SelectMany(w => w.Value);
		}

		private static bool MatchesRecord(ImportMessageIdentifier identifier, string record)
		{
			// A null Record never matches; otherwise the text may equal either the record's id or
			// its name, ignoring case.
			return (identifier.Record?.Id.EqualsIgnoreCase(record) ?? false) || (identifier.Record?.Name.EqualsIgnoreCase(record) ?? false);
		}

		private static bool MatchesSource(ImportMessageIdentifier identifier, ImportableSourceDescriptor source)
		{
			// Mapped descriptors are compared through their SourceId and SourceName rather than
			// their own Id and Name.
			var (sourceId, sourceName) = identifier.Source is MappedImportableSourceDescriptor m ? (m.SourceId, m.SourceName) : (identifier.Source?.Id, identifier.Source?.Name);

			// One condition is enough: the same descriptor by ==, equal ids, or equal names, with
			// ids and names compared ignoring case.
			return identifier.Source == source ||
				(sourceId is not null && sourceId.EqualsIgnoreCase(source.Id)) ||
				(sourceName is not null && sourceName.EqualsIgnoreCase(source.Name));
		}

		public void AddError(ImportMessageIdentifier identifier, string error, Exception exception)
		{
			// Empty text falls back to the exception's message.
			if (string.IsNullOrEmpty(error))
			{
				error = exception?.Message;
			}

			// The message is dropped only when both the text and the exception are missing. An
			// exception whose Message is empty is still stored, with that empty text.
			if (string.IsNullOrEmpty(error) && exception == null)
			{
				return;
			}

			var errorCollection = _errors.GetOrAdd(identifier, () => new List<ImportErrorMessage>());
			// An error with the same text for the same identifier is ignored and raises no event,
			// so repeating a report leaves a single entry.
			if (errorCollection.Any((e) => e.Identifier == identifier && e.Message == error))
			{
				return;
			}
			var message = new ImportErrorMessage(identifier, error, exception);
			errorCollection.Add(message);
			// Raised only after the message is stored, so handlers already see it in Errors.
			RaiseError(message);
		}

		public void AddError(ImportMessageIdentifier identifier, string error)
		{
			AddError(identifier, error, null);
		}

		public void AddError(ImportMessageIdentifier identifier, Exception exception)
		{
			AddError(identifier, exception.Message, exception);
		}

		public void AddWarning(ImportMessageIdentifier identifier, string warning)
		{
			// Unlike errors, warnings are neither deduplicated nor announced through an event;
			// only empty text is dropped.
			if (string.IsNullOrEmpty(warning))
			{
				return;
			}
			var warningCollection = _warnings.GetOrAdd(identifier, () => new List<ImportWarningMessage>());
			warningCollection.Add(new ImportWarningMessage(identifier, warning));
		}

		/// <summary>
		/// Requires both the source and the record to match, so identifiers with no record never
		/// appear here.
		/// </summary>
		public IEnumerable<ImportErrorMessage> GetErrorsForRecord(ImportableSourceDescriptor source, string record)
		{
			return FlattenErrors(_errors.Where(w => MatchesSource(w.Key, source) && MatchesRecord(w.Key, record)));
		}

		public IEnumerable<ImportErrorMessage> GetErrorsForSource(ImportableSourceDescriptor source)
		{
			return FlattenErrors(_errors.Where(w => MatchesSource(w.Key, source)));
		}

		public IEnumerable<ImportWarningMessage> GetWarningsForRecord(ImportableSourceDescriptor source, string record)
		{
			return FlattenWarnings(_warnings.Where(w => MatchesSource(w.Key, source) && MatchesRecord(w.Key, record)));
		}

		public IEnumerable<ImportWarningMessage> GetWarningsForSource(ImportableSourceDescriptor source)
		{
			return FlattenWarnings(_warnings.Where(w => MatchesSource(w.Key, source)));
		}

		/// <summary>
		/// Invoked synchronously on the calling thread; subclasses can override it to intercept or
		/// suppress the event.
		/// </summary>
		protected virtual void RaiseError(ImportErrorMessage e)
		{
			Error?.Invoke(this, e);
		}
	}
}
