/*
 * Classifies an importable source by its descriptor's runtime type and ID.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.ConditionalLogic;
using DorneBex.Gis;

namespace DorneBex.DataSync.IO.Import
{
	public static class ImportableSourceExtensions
	{
		#region Methods

		/// <summary>
		/// The hidden check is required too, so a visible source whose descriptor shares the folder
		/// ID is not treated as the folder.
		/// </summary>
		public static bool IsFolderSource(this IImportableSource source) => source.IsHidden() && source.Descriptor.Id == HiddenImportableSourceDescriptor.Folder.Id;

		public static bool IsHidden(this IImportableSource source) => source.Descriptor is HiddenImportableSourceDescriptor;

		#endregion
	}
}
