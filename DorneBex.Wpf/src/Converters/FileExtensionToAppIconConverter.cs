/*
 * Maps a file name or path to an AppIcon by its extension, compared without the dot and regardless
 * of case; unlisted extensions get the generic file icon.
 */
using DorneBex.Mvvm;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// Converts a file extension to an icon to use as a file preview.
    /// </summary>
    public class FileExtensionToAppIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-strings, null and empty text give AppIcon.None rather than GenericFile.
            if (value is not string str || string.IsNullOrEmpty(str))
            {
                return AppIcon.None;
            }

            // Path.GetExtension keeps only the last extension: "Report.PDF" gives "pdf",
            // "data.tar.gz" gives "gz" and so GenericFile, and a bare "png" with no dot gives an
            // empty string and also GenericFile.
            string fileExtension = Path.GetExtension(str).Trim('.').ToLowerInvariant();
            AppIcon retVal = fileExtension switch
            {
                "bmp" or "jpg" or "gif" or "png"
                    or "svg" or "jpeg" or "wbmp" => AppIcon.ImageFile,
                "csv" => AppIcon.DelimitedFile,
                "pdf" => AppIcon.PdfFile,
                "doc" or "docx" => AppIcon.WordFile,
                "xls" or "xlsx" => AppIcon.ExcelFile,
                "ppt" or "pptx" => AppIcon.PowerPointFile,
                "rtf" or "txt" => AppIcon.TextFile,
                "json" => AppIcon.JsonFile,
                "xml" => AppIcon.XmlFile,
                "kml" => AppIcon.Kml,
                "kmz" => AppIcon.GeoArchive,
                "mkv" or "mp4" or "mpg" or "mpeg" => AppIcon.VideoFile,
                "mp3" or "wav" => AppIcon.AudioFile,
                "rar" or "zip" => AppIcon.ZipFile,
                _ => AppIcon.GenericFile
            };

            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Suitable for one-way bindings only, because any write-back throws.
            throw new NotImplementedException();
        }
    }
}
