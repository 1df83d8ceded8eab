using System;
using ELBELIA.Devices;

namespace ELBELIA.Plugins.Scripting;

/// <summary>
/// Represents a wrapped data position object to make it scriptable. 
/// </summary>
public class ScriptDataPosition
{
    private readonly DataPosition _dataPosition;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptDataPosition"/> class.
    /// </summary>
    /// <param name="dataPosition">Native data position object.</param>
    /// <exception cref="ArgumentNullException"><paramref name="dataPosition"/> is <see langword="null"/>.</exception>
    public ScriptDataPosition(DataPosition dataPosition)
    {
        // Every property reads through to the wrapped position on each access, so scripts always
        // see its current values. The snake_case names are the names Python scripts use.
        _dataPosition = dataPosition ?? throw new ArgumentNullException(nameof(dataPosition));
    }

    /// <summary>
    /// Gets the display range.
    /// </summary>
    public string display_range => _dataPosition.DisplayRange;

    /// <summary>
    /// Gets the display row.
    /// </summary>
    public string display_row => _dataPosition.DisplayRow;

    /// <summary>
    /// Gets the first user defined identifier.
    /// </summary>
    public string id1 => _dataPosition.Id1;

    /// <summary>
    /// Gets the second user defined identifier.
    /// </summary>
    public string id2 => _dataPosition.Id2;

    /// <summary>
    /// Gets the third user defined identifier.
    /// </summary>
    public string id3 => _dataPosition.Id3;

    /// <summary>
    /// Gets the observer.
    /// </summary>
    public int observer => _dataPosition.Observer;

    /// <summary>
    /// Gets the range.
    /// </summary>
    public int range => _dataPosition.Range;

    /// <summary>
    /// Gets the row.
    /// </summary>
    public int row => _dataPosition.Row;

    /// <summary>
    /// Gets the sequence number.
    /// </summary>
    public int sequence_number => _dataPosition.SequenceNumber;
}
