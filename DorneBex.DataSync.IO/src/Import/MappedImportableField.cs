/*
 * Binds one target trait to one or more source fields and reads typed values for that trait from
 * an imported record. The constructor reuses a single matching source field as the target or
 * builds a new target field from the trait. Every getter delegates to the record, and most pass
 * Warn so parse warnings reach the callback set by EnableWarnings. Until that callback is set,
 * warnings are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync.IO.Import
{
	public class MappedImportableField
	{
		private Action<string> _warn;

		/// <summary>
		/// Creating a mapped field is done for the consumer; either doing their own mapping, or needing to create a
		/// arbitrary field for the trait.
		/// </summary>
		public MappedImportableField(Trait trait, params ImportableField[] sourceFields)
		{
			if (trait == null) throw new ArgumentNullException(nameof(trait));

			// Reuse needs exactly one source field whose trait equals the given trait. Two fields,
			// even matching ones, get a new target field.
			if (sourceFields.Length == 1 && sourceFields[0].AsTrait() == trait)
			{
				// no mapping required
				TargetField = sourceFields[0];
			}
			else
			{
				TargetField = new ImportableField(trait.Name, trait.ReservedName ?? trait.Id, trait.DataType, trait.ValueType, trait.Description);
				TargetField.SetTrait(trait);
				// Metadata comes from the first source field that has any. Later fields' metadata
				// is ignored.
				TargetField.MetaData = sourceFields.FirstOrDefault(t => t.MetaData != null)?.MetaData;
			}
			TargetTrait = trait;
			SourceFields = sourceFields;
			// With zero fields the else branch still runs, because FirstOrDefault yields null, and
			// then this throws.
			if (sourceFields.Length == 0) throw new ArgumentException("Mapped import fields must have at least 1 source field");
		}

		internal ImportableField TargetField { get; }
		public IReadOnlyList<ImportableField> SourceFields { get; }
		internal Trait TargetTrait { get; }


		/// <summary>
		/// Call to enable warning events to be sent. By default no warnings are provided.
		/// </summary>
		public void EnableWarnings(Action<string> warn)
		{
			_warn = warn;
		}

		public async virtual Task<ParsedFieldValue<bool>> GetBoolean(IParsedFieldImportableRecord record)
		{
			if (SourceFields.Count > 1)
			{
				Warn("Multiple fields were provided for a boolean value, but only the first field was used");
			}
			// Extra source fields are reported but never read.
			return await record.GetBoolean(SourceFields[0], Warn).ConfigureAwait(false);
		}

		public async virtual IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(IParsedFieldImportableRecord record)
		{
			// Values stream field by field. For example, fields A and B with one date each yield
			// A's date, then B's.
			foreach (var field in SourceFields)
			{
				await foreach (var result in record.GetDateTime(field, Warn))
				{
					yield return result; 
				}
			}
		}

		public async virtual IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(IParsedFieldImportableRecord record)
		{
			foreach (var field in SourceFields)
			{
				await foreach (var result in record.GetDecimal(field, Warn))
				{
					yield return result;
				}
			}
		}

		public async virtual IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(IParsedFieldImportableRecord record)
		{
			foreach (var field in SourceFields)
			{
				await foreach (var result in record.GetNumber(field, Warn))
				{
					yield return result;
				}
			}
		}

		public async virtual IAsyncEnumerable<ParsedFieldValue<string>> GetString(IParsedFieldImportableRecord record)
		{
			foreach (var field in SourceFields)
			{
				await foreach (var result in record.GetString(field))
				{
					yield return result;
				}
			}
		}

		public virtual IAsyncEnumerable<ImportableGeometry> GetGeometry(IParsedFieldImportableRecord record)
		{
			// Only the first field's name is used. The constructor guarantees that field exists,
			// so First cannot throw here.
			return record.GetGeometry(SourceFields.First().Name);
		}

		protected void Warn(string warning)
		{
			// This does nothing until EnableWarnings supplies a callback.
			_warn?.Invoke(warning);
		}
	}
}
