/*
 * Holds a CSV header and its data rows. The one-argument constructor backs Data with a list, so
 * AddData can append to it. With the two-argument form Data is whatever sequence is passed, and
 * AddData throws InvalidOperationException unless that sequence is a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DorneBex.Core.Csv
{
    public class CsvPayload
    {
        private readonly IList<string> _header;

        public CsvPayload(IList<string> header)
        {
            if (header == null)
            {
                throw new ArgumentNullException("header");
            }

            _header = header;
            Data = new List<IList<string>>();
        }

        public CsvPayload(IList<string> header, IEnumerable<IList<string>> data)
        {
            if (header == null)
            {
                throw new ArgumentNullException("header");
            }

            _header = header;
            // Only header is checked; data is stored as given, even null.
            Data = data;
        }

        /// <summary>
        /// A new read-only view is made on each read; it wraps the stored list, so later changes to
        /// that list show through.
        /// </summary>
        public ReadOnlyCollection<string> Header => new ReadOnlyCollection<string>(_header);

        public IEnumerable<IList<string>> Data { get; }

        public void AddData(IList<string> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (Data is IList<IList<string>> list)
            {
                list.Add(data);
            }
            else
            {
                throw new InvalidOperationException($"The data {data} is not a list so AddData cannot be used");
            }
        }
    }
}
