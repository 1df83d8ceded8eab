using System.IO.Compression;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Provides an <see cref="IImportableSourceProvider"/> for a KMZ file read from the file system.
/// </summary>
public sealed class KmzFileImportableSourceProvider : IDisposable, IImportableSourceProvider
{
	private readonly ILoggerFactory _loggerFactory;
	private readonly IImportableSourceProvider? _singleKmlSourceProvider;
	private readonly TempDirectory _unzippedDirectory;

	private KmzFileImportableSourceProvider(FilePath filePath, TempDirectory unzippedDirectory, ILoggerFactory? loggerFactory, IImportableSourceProvider? singleKmlSourceProvider = null)
	{
		FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
		_unzippedDirectory = unzippedDirectory ?? throw new ArgumentNullException(nameof(unzippedDirectory));
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
		_singleKmlSourceProvider = singleKmlSourceProvider;

		// Only files with a KML extension at the top level of the extracted folder are listed, in
		// the order the directory returns them.
		Files = GetSupportedFileTypes(unzippedDirectory.Directory).Select(f => new FilePath(f)).ToList();
		// When a single KML file was found, its own sources are offered directly; otherwise each
		// KML file is offered as a source under its file name.
		Sources = singleKmlSourceProvider?.Sources ?? Files.Select(f => f.Name).ToList();
		Name = filePath.Name;
	}

	/// <inheritdoc/>
	public ImportOptions Options { get; } = new ImportOptions { Nesting = ImportNesting.TopLevelOnly };

	/// <summary>
	/// Get the KMZ file being imported.
	/// </summary>
	public FilePath FilePath { get; }

	/// <summary>
	/// Gets all of the files that were extracted from the KMZ file.
	/// </summary>
	public IReadOnlyList<FilePath> Files { get; }

	/// <inheritdoc/>
	public void Dispose() => _unzippedDirectory?.Dispose();

	/// <inheritdoc/>
	public string Name { get; }

	/// <inheritdoc/>
	public IReadOnlyList<string> Sources { get; }

	/// <inheritdoc/>
	public async Task<IImportableSource> GetSource(string name)
	{
		// With a single KML file, names are resolved by that file's provider rather than by file
		// name.
		if (_singleKmlSourceProvider is not null)
			return await _singleKmlSourceProvider.GetSource(name).ConfigureAwait(false);

		// A source may be named with or without its extension, compared ignoring case, so
		// "Map.kml" and "map" find the same file.
		var file = Files.FirstOrDefault(f => f.Name.EqualsIgnoreCase(name) || f.NameWithoutExtension.EqualsIgnoreCase(name)) ?? throw new ArgumentException("The source could not be found");
		var importableSourceProvider = await KmlImportableSourceProvider.Create(file, _loggerFactory.CreateLogger<KmlImportableSourceProvider>(), FilePath);
		if (importableSourceProvider is IImportableSource single)
			return new CombinedImportableSourceAndProvider(importableSourceProvider, single);

		// A KML provider with exactly one source is unwrapped to that source; with zero or
		// several, an empty source carrying the provider's name is paired with the provider
		// instead.
		if (importableSourceProvider.Sources.Count == 1)
			return await importableSourceProvider.GetSource(importableSourceProvider.Sources[0]).ConfigureAwait(false);

		return new CombinedImportableSourceAndProvider(importableSourceProvider, new EmptyImportableSource(new ImportableSourceDescriptor(importableSourceProvider.Name, importableSourceProvider.Name, string.Empty)));
	}

	/// <summary>
	/// Extracts the contents of a KMZ file to a temporary directory. Any of the Kml files within the extracted file will be made available as sources.
	/// </summary>
	/// <param name="filePath">The file to extract.</param>
	/// <param name="loggerFactory">The logger to log errors to.</param>
	/// <exception cref="FileNotFoundException">Thrown if the file does not exist.</exception>
	public static async Task<KmzFileImportableSourceProvider> Extract(FilePath filePath, ILoggerFactory? loggerFactory)
	{
		if (filePath is null)
			throw new ArgumentNullException(nameof(filePath));

		if (!filePath.Exists)
			throw new FileNotFoundException("The file does not seem to exist", filePath.FullPath);

		// The folder is disposed here on any failure, so only a returned provider owns it and
		// removes it on Dispose.
		var directory = TempDirectory.Create();
		try
		{
			// Extraction runs on a worker thread because it is synchronous file I/O.
			await Task.Run(() => ZipFile.ExtractToDirectory(filePath!, directory.Directory!)).ConfigureAwait(false);
			var kmlFiles = GetSupportedFileTypes(directory.Directory).ToList();

			// Exactly one KML file gets its provider created up front; zero or several files are
			// opened lazily in GetSource.
			if (kmlFiles.Count == 1)
			{
				var provider = await KmlImportableSourceProvider.Create(new FilePath(kmlFiles[0]), (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger<KmlImportableSourceProvider>(), filePath);
				return new KmzFileImportableSourceProvider(filePath, directory, loggerFactory, provider);
			}
			else
			{
				return new KmzFileImportableSourceProvider(filePath, directory, loggerFactory);
			}
		}
		catch
		{
			directory.Dispose();
			throw;
		}
	}

	private static IEnumerable<string> GetSupportedFileTypes(DirectoryPath directory) => directory.GetFiles().Where(f => FilePickerFilter.MatchesAnyExtension(f, FilePickerFilter.Kml));
}
