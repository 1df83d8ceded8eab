using System;

namespace ELBELIA.Devices
{
    /// <summary>
    /// Represents the position of a data item.
    /// </summary>
    public class DataPosition
    {
        /// <summary>
        /// Initializes a new <see cref="DataPosition"/>
        /// </summary>
        /// <param name="range">The range of the data position.</param>
        /// <param name="row">The row of the data position.</param>
        /// <param name="displayRange">The displayable range of the data position.</param>
        /// <param name="displayRow">The displayable row of the data position.</param>
        /// <param name="observer">The observer associated with the data position.</param>
        /// <param name="sequenceNumber">The sequence number of the data position.</param>
        /// <param name="id1">The id of the data position.</param>
        /// <param name="id2">The second id of the data position.</param>
        /// <param name="id3">The third id of the data position.</param>
        public DataPosition(int range, int row, string displayRange, string displayRow, int observer, int sequenceNumber, string id1, string id2, string id3)
        {
            // Values are stored as given: no range or null checks, so a negative row or null id is
            // kept unchanged.
            this.Range = range;
            this.Row = row;
            // The display strings are kept apart from the numeric range and row, so the two forms
            // can differ and neither is derived from the other.
            this.DisplayRange = displayRange;
            this.DisplayRow = displayRow;
            this.Observer = observer;
            this.SequenceNumber = sequenceNumber;
            this.Id1 = id1;
            this.Id2 = id2;
            this.Id3 = id3;
        }

        /// <summary>
        /// Gets the displayable range
        /// </summary>
        public string DisplayRange { get; }

        /// <summary>
        /// Gets the displayble row.
        /// </summary>
        public string DisplayRow { get; }

        /// <summary>
        /// Gets the Id 1 associated with the backing store.
        /// </summary>
        public string Id1 { get; }

        /// <summary>
        /// Gets the Id 2 associated with the backing store.
        /// </summary>
        public string Id2 { get; }

        /// <summary>
        /// Gets the Id 3 associated with the backing store.
        /// </summary>
        public string Id3 { get; }

        /// <summary>
        /// Gets the observer
        /// </summary>
        public int Observer { get; }

        /// <summary>
        /// Gets the range
        /// </summary>
        public int Range { get; }

        /// <summary>
        /// Gets the row
        /// </summary>
        public int Row { get; }

        /// <summary>
        /// Gets the sequence number.
        /// </summary>
        public int SequenceNumber { get; }
    }
}
