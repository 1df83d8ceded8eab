/*
 * Abstract record base that adds typed field reads by name: a boolean comes back as one awaited
 * value, while dates, decimals, whole numbers, strings and geometries are streamed asynchronously,
 * so one field name can yield several values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import
{
	public abstract class ParsedFieldImportableRecord : ImportableRecord, IParsedFieldImportableRecord
	{
		#region Methods

		public abstract Task<ParsedFieldValue<bool>> GetBoolean(string name);

		public abstract IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name);

		public abstract IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name);

		public abstract IAsyncEnumerable<ImportableGeometry> GetGeometry(string name);

		public abstract IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name);

		public abstract IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name);

		#endregion
	}
}
