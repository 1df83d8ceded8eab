using ELBELIA.Alta.Logging;
using DorneBex.Core.IO;
using System.Globalization;
using System.IO;
using System.Text;

namespace ELBELIA.Alta
{
    /// <summary>
    /// A utility class to wrap writing to a csv file.
    /// </summary>
    /// <seealso cref="HM.Alta.Logging.ICsvWriter" />
    public class CsvWriter : ICsvWriter
    {
        /// <summary>
        /// Read from the current culture once, when the type is first used, so a later culture
        /// change does not alter the separator. This is a comma in cultures such as en-US and a
        /// semicolon in many others.
        /// </summary>
        public static readonly string ListSeperator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        private const string DoubleDoubleQuote = "\"\"";
        private const string DoubleQuote = "\"";
        private const string QuotedFieldFormat = "\"{0}\"";
        private readonly ISettings _settings;
        private string _filePath;
        private FileSystem _fileSystem;

        public CsvWriter(ISettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Initializes the specified file path for writing operations.
        /// This should be called before any read/write operation is attempted.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public void Initialize(string filePath)
        {
            _filePath = filePath;
            // Computed before the emptiness check. The check below rejects both an empty path and
            // a null root.
            string rootDirectory = Path.GetPathRoot(_filePath);

            if (string.IsNullOrEmpty(_filePath) || rootDirectory is null)
            {
                throw new FileNotFoundException(Properties.Resource.CsvWriter_Initialize_The_parent_directory_does_not_exist_or_the_provided_filepath_was_empty);
            }

            // Keeps a file system passed through the two-argument overload and only falls back to
            // the default when none was given.
            if (_fileSystem is null)
            {
                _fileSystem = FileSystem.Default;
            }

            //Guarantees that the backupDirectory exists.
            if (!_fileSystem.Directory.Exists(_settings.BackupLogDirectory))
            {
                _fileSystem.Directory.CreateDirectory(_settings.BackupLogDirectory);
            }

            //Guarantees that the parent directory of the file exists.
            //If a rootDirectory is provided in the partial file path, then a directory
            //could be created outside of the desired backupDirectory.
            string parentDirectory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(parentDirectory) && !_fileSystem.Directory.Exists(parentDirectory))
            {
                _fileSystem.Directory.CreateDirectory(parentDirectory);
            }

            // The file is created only when absent, so the UTF-8 preamble is written once at its
            // start. An existing file is appended to as is. The stream is closed before any later
            // append opens the file.
            if (!_fileSystem.File.Exists(_filePath))
            {
                Stream stream = _fileSystem.File.Create(_filePath);

                //This will write the UTF8 BOM to the beginning of the file so that
                //Microsoft software (e.g. Excel) can recognize it is encoded in UTF8.
                //The BOM is not visible in the csv file even when open in a text editor.
                //See: https://devblogs.microsoft.com/oldnewthing/20070406-00/?p=27343
                var preamble = Encoding.UTF8.GetPreamble();
                stream.Write(preamble, 0, preamble.Length);
                stream.Close();
            }

            // Write uses _fileSystem and _filePath set above, so Initialize must have run first.
            IsInitialized = true;
        }

        public void Initialize(string filePath, FileSystem fileSystem)
        {
            _fileSystem = fileSystem;
            Initialize(filePath);
        }

        /// <summary>
        /// Writes the specified fields in a delimited style.
        /// </summary>
        /// <remarks>
        /// Each field also has all occurrences of '\r' and '\n' removed
        /// to avoid formatting issues.
        /// * A field gets quotes around it if it contains quotes, the separator,
        ///   a new line, or starts or ends with a space
        /// * Separated by the list separator of the current culture
        /// * If a field contains a quotes, it gets escaped with another double quotes.
        /// Eg 100 0" Pulley would be "100 0"" Pulley.
        /// </remarks>
        /// <param name="fields">The fields.</param>
        public void Write(IList<string> fields)
        {
            // Every call appends exactly one line and reopens the file. fields must hold at least
            // one entry, because the last one is read by index from the end.
            string finalRow = GetDelimitedCsvRow(fields, ListSeperator);
            _fileSystem.File.AppendAllText(_filePath, finalRow + Environment.NewLine);
        }

        private static string GetCleanCsvField(string field, string separator)
        {
            // A null field becomes an empty, unquoted field, while an empty string becomes "", so
            // ["a", null] gives a, and ["a", ""] gives a,"".
            if (field is null)
            {
                return string.Empty;
            }

            // Line breaks are stripped before the length check, so a field of only "\r\n" is
            // written as "".
            field = field.Replace("\r", "");
            field = field.Replace("\n", "");

            if (field.Length == 0)
            {
                return DoubleDoubleQuote;
            }

            string stringToAdd = field;
            bool addQuotes = false;

            if (stringToAdd.Contains(DoubleQuote))
            {
                stringToAdd = stringToAdd.Replace("\"", DoubleDoubleQuote);
                addQuotes = true;
            }

            // A field already quoted because of embedded quotes skips the remaining checks.
            if (!addQuotes)
            {
                addQuotes = stringToAdd.Contains(separator) ||
                    stringToAdd.Contains(Environment.NewLine) ||
                    stringToAdd[0] == ' ' ||
                    stringToAdd[^1] == ' ';
            }

            if (addQuotes)
            {
                stringToAdd = string.Format(CultureInfo.CurrentCulture, QuotedFieldFormat, stringToAdd);
            }

            return stringToAdd;
        }

        private static string GetDelimitedCsvRow(IList<string> data, string separator)
        {
            StringBuilder sb = new StringBuilder();
            // Stops one short so the separator goes between fields and not after the last. ["a",
            // "b c", "x,y"] with "," gives a,b c,"x,y".
            for (int i = 0; i < data.Count - 1; i++)
            {
                string cleanField = GetCleanCsvField(data[i], separator);
                sb.Append(cleanField);
                sb.Append(separator);
            }

            string lastField = GetCleanCsvField(data[^1], separator);
            sb.Append(lastField);
            return sb.ToString();
        }
    }
}
