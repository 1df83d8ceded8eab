/*
 * Extracts a zip archive into a temporary directory and exposes the supported files inside it as
 * import sources. Extract unzips the archive and scans it recursively for CSV, keyhole markup,
 * shapefile, GeoJSON and DXF files. A single file gets a nested importer that the provider defers
 * to; with several files, each file is listed as its own source and its importer is built in
 * GetSource on demand. The provider owns the temporary directory and disposes it in Dispose, or at
 * once if extraction or importer creation fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core.IO;

namespace DorneBex.DataSync.IO.Import;

public sealed class ZipFileImportableSourceProvider : IDisposable, IImportableSourceProvider
{
	private readonly IImportFactory _importFactory;
	private readonly TempDirectory _unzippedDirectory;
	private readonly IImportableSourceProvider _overrideProvider;

	public FilePath FilePath { get; }
	public IReadOnlyList<FilePath> Files { get; }

	private ZipFileImportableSourceProvider(
		FilePath filePath,
		IImportFactory importFactory,
		TempDirectory unzippedDirectory,
		IImportableSourceProvider overrideProvider = null)
	{
		FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
		_importFactory = importFactory ?? throw new ArgumentNullException(nameof(importFactory));
		_unzippedDirectory = unzippedDirectory ?? throw new ArgumentNullException(nameof(unzippedDirectory));
		_overrideProvider = overrideProvider;

		// The extracted directory is scanned again, and the results are sorted by name without
		// extension, so source order does not depend on the order of entries in the archive.
		IEnumerable<FilePath> newFilePaths = GetSupportedFileTypes(unzippedDirectory.Directory)
			.Select(f => new FilePath((string)f));

		Files = newFilePaths
			.OrderBy(p => p.NameWithoutExtension)
			.ToList();

		// With an override provider, its sources replace the file names. For example, a zip
		// holding one CSV lists the CSV importer's sources rather than the file name.
		Sources = overrideProvider?.Sources
			?? Files.Select(f => f.Name).ToList();
		Name = filePath.Name;
		// Nesting is TopLevelOnly only when more than one source is listed: three files give
		// TopLevelOnly, and one gives None.
		Options = new ImportOptions()
		{
			Nesting = Sources.Count > 1 ? ImportNesting.TopLevelOnly : ImportNesting.None
		};
	}

	public void Dispose()
	{
		_unzippedDirectory?.Dispose();
	}

	public string Name { get; }
	public IReadOnlyList<string> Sources { get; }

	public async Task<IImportableSource> GetSource(string name)
	{
		if (_overrideProvider != null)
		{
			return await _overrideProvider.GetSource(name).ConfigureAwait(false);
		}
			
		// The match accepts the full name or the name without extension, ignoring case, so both
		// "roads" and "ROADS.csv" find roads.csv.
		var file = Files.FirstOrDefault(f => f.Name.EqualsIgnoreCase(name) || f.NameWithoutExtension.EqualsIgnoreCase(name));
		if (file == null)
		{
			throw new ArgumentException("The source could not be found");
		}

		// A file with no extension gives false here rather than throwing.
		bool isCsv = file.Extension?.ToLowerInvariant().EndsWith("csv") ?? false;
		IImportableSourceProvider provider = await GetNestedImporter(_importFactory, file, isCsv).ConfigureAwait(false);

		// A provider that is also a source is used directly
		if (provider is IImportableSource csvSource)
		{
			return new CombinedImportableSourceAndProvider(provider, csvSource);
		}

		// A nested provider with exactly one source is reduced to that source. With zero or
		// several sources, the provider is paired with an empty source named after the provider.
		if (provider.Sources.Count == 1)
		{
			var source = await provider.GetSource(provider.Sources[0]).ConfigureAwait(false);
			return new CombinedImportableSourceAndProvider(provider, source);
		}

		return new CombinedImportableSourceAndProvider(provider, new EmptyImportableSource(new ImportableSourceDescriptor(provider.Name, provider.Name, string.Empty, null)));
	}

	public ImportOptions Options { get; }

	public static async Task<ZipFileImportableSourceProvider> Extract(FilePath filePath, IImportFactory factory, bool isAutoImport)
	{
		if (filePath == null)
		{
			throw new ArgumentNullException(nameof(filePath));
		}

		if (!filePath.Exists)
		{
			throw new FileNotFoundException("The file does not seem to exist", filePath.FullPath);
		}
			
		TempDirectory tempDirectory = TempDirectory.Create(null);
		try
		{
			// The synchronous ZipFile extraction runs on the thread pool, so the caller is not
			// blocked during disk I/O.
			await Task.Run(() => ZipFile.ExtractToDirectory((string)filePath, (string)tempDirectory.Directory)).ConfigureAwait(false);
				
			var files = GetSupportedFileTypes(tempDirectory.Directory).ToList();
			IImportableSourceProvider nestedProvider;
			// Zero supported files is an error. One file gets its nested importer built eagerly
			// with isAutoImport. More files leave importer creation to GetSource.
			switch (files.Count)
			{
				case 0:
					throw new ImportException("The importer could not find any input files");
				case 1:
					nestedProvider = await GetNestedImporter(factory, new FilePath((string)files[0]), isAutoImport).ConfigureAwait(false);
					break;
				default:
					return new ZipFileImportableSourceProvider(filePath, factory, tempDirectory);
			}

			return new ZipFileImportableSourceProvider(filePath, factory, tempDirectory, nestedProvider);
		}
		catch
		{
			// No provider owns the directory yet, so it is disposed here before rethrowing.
			tempDirectory.Dispose();
			throw;
		}
	}

	private static Task<IImportableSourceProvider> GetNestedImporter(IImportFactory factory, FilePath filePath, bool isAutoImport)
	{
		if (factory is ImportFactory concreteFactory)
		{
			return concreteFactory.CreateImporter(filePath, isAutoImport);
		}

		return factory.GetImporter(filePath, isAutoImport);
	}

	private static IEnumerable<FilePath> GetSupportedFileTypes(DirectoryPath directory)
	{
		// Files are deduplicated by name without extension, ignoring case, so roads.shp and
		// roads.geojson yield only whichever is encountered first.
		return directory
			.GetFiles(null, SearchOption.AllDirectories)
			.Select(f => new FilePath(f))
			.Where(f => FilePickerFilter.MatchesAnyExtension((string)f,
				FilePickerFilter.Csv, FilePickerFilter.KeyholeMarkup, FilePickerFilter.Shp,
				FilePickerFilter.GeoJson, FilePickerFilter.Dxf))
			.Distinct(EqualityComparer<FilePath>.Create(
				(a, b) => string.Equals(a.NameWithoutExtension, b.NameWithoutExtension, StringComparison.OrdinalIgnoreCase),
				f => f.NameWithoutExtension == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(f.NameWithoutExtension)));
	}
}
