/*
 * Abstract base for an importable record: it declares, without implementing, the record's
 * descriptor and an asynchronous style lookup, and holds no state of its own.
 */
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.ConditionalLogic;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.Gis;

namespace DorneBex.DataSync.IO.Import
{
	public abstract class ImportableRecord : IImportableRecord
	{
		#region Properties

		public abstract ImportableRecordDescriptor Descriptor { get; }

		#endregion

		#region Methods

		public abstract Task<StyleMetaData> GetStyle();

		#endregion
	}
}
