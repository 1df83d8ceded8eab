/*
 * Holds the state of one navigation run (name, order, observer count, starting, current and
 * primary-observer plot positions, pattern, starting and current primary and secondary directions,
 * and a random-navigation flag) and converts it to and from JSON. The public constructor starts a
 * fresh run by copying the starting position and directions into the current ones. The private
 * constructor, reached from Deserialize, restores a run whose current values have moved on.
 * Serialize flattens each PlotPosition into Range and Row integers in a private record, and
 * Deserialize rebuilds the positions from those pairs.
 */
using System;
using System.Text.Json;
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Navigation;

public class NavigationData
{
    /// <summary>
    /// Starts a fresh run: startingPlotPosition fills the starting, current and observer positions,
    /// and the starting directions double as the current ones, so a run created at range 2, row 4
    /// also reports CurrentPlotPosition at range 2, row 4.
    /// </summary>
    public NavigationData(string navigationName, NavigationOrder navigationOrder, int numberOfObservers,
        PlotPosition startingPlotPosition,
        NavigationPattern pattern, NavigationDirection startingPrimaryDirection,
        NavigationDirection startingSecondaryDirection, bool enableRandomNavigation) : this(navigationName,
        navigationOrder, numberOfObservers,
        startingPlotPosition, startingPlotPosition, startingPlotPosition, pattern, startingPrimaryDirection,
        startingSecondaryDirection, startingPrimaryDirection, startingSecondaryDirection, enableRandomNavigation)
    {
    }

    /// <summary>
    /// Sets every field directly; a null name or any null position throws ArgumentNullException, so
    /// the name and all three positions are non-null after construction.
    /// </summary>
    private NavigationData(string navigationName, NavigationOrder navigationOrder, int numberOfObservers,
        PlotPosition startingPlotPosition, PlotPosition currentPlotPosition, PlotPosition currentObserverPlotPosition,
        NavigationPattern pattern, NavigationDirection startingPrimaryDirection,
        NavigationDirection startingSecondaryDirection, NavigationDirection currentPrimaryDirection,
        NavigationDirection currentSecondaryDirection, bool enableRandomNavigation)
    {
        Name = navigationName ?? throw new ArgumentNullException("navigationName");
        NavigationOrder = navigationOrder;
        _observers = numberOfObservers;
        StartingPlotPosition = startingPlotPosition ?? throw new ArgumentNullException("startingPlotPosition");
        CurrentPlotPosition = currentPlotPosition ?? throw new ArgumentNullException("currentPlotPosition");
        CurrentPrimaryObserverPosition = currentObserverPlotPosition ??
                                         throw new ArgumentNullException("currentObserverPlotPosition");
        Pattern = pattern;
        StartingPrimaryDirection = startingPrimaryDirection;
        StartingSecondaryDirection = startingSecondaryDirection;
        CurrentPrimaryDirection = currentPrimaryDirection;
        CurrentSecondaryDirection = currentSecondaryDirection;
        EnableRandomNavigation = enableRandomNavigation;
    }

    private int _observers;

    public PlotPosition CurrentPlotPosition { get; }

    public PlotPosition CurrentPrimaryObserverPosition { get; }

    public NavigationDirection CurrentPrimaryDirection { get; private set; }

    public NavigationDirection CurrentSecondaryDirection { get; private set; }

    public bool EnableRandomNavigation { get; private set; }

    public string Name { get; }

    public NavigationPattern Pattern { get; }

    public PlotPosition StartingPlotPosition { get; }

    public NavigationOrder NavigationOrder { get; }

    /// <summary>
    /// Reads and writes _observers with no validation, so zero or negative counts are kept; a
    /// change alters the result of Equals and GetHashCode.
    /// </summary>
    public int Observers
    {
        get => _observers;
        set => _observers = value;
    }

    public NavigationDirection StartingPrimaryDirection { get; }

    public NavigationDirection StartingSecondaryDirection { get; }

    /// <summary>
    /// Returns null for a null or empty string without parsing; otherwise the JSON must carry the
    /// property names of NavigationDataRecord.
    /// </summary>
    public static NavigationData Deserialize(string serializedData)
    {
        if (string.IsNullOrEmpty(serializedData))
        {
            return null;
        }

        // Properties missing from the JSON bind to their defaults, so a missing Name reaches the
        // private constructor as null and throws ArgumentNullException.
        NavigationDataRecord record = JsonSerializer.Deserialize<NavigationDataRecord>(serializedData);

        // Each Range and Row pair becomes a new PlotPosition; for example, CurrentPlotRange 7 and
        // CurrentPlotRow 1 give a current position at range 7, row 1.
        return new NavigationData(record.Name, record.NavigationOrder, record.Observers,
            new PlotPosition(record.StartingRange, record.StartingRow),
            new PlotPosition(record.CurrentPlotRange, record.CurrentPlotRow),
            new PlotPosition(record.CurrentObserverRange, record.CurrentObserverRow), record.Pattern,
            record.StartingPrimaryDirection, record.StartingSecondaryDirection, record.CurrentPrimaryDirection,
            record.CurrentSecondaryDirection, record.EnableRandomNavigation);
    }

    /// <summary>
    /// Returns false for null or for any object whose runtime type differs, so a derived instance
    /// never equals a base one; otherwise it compares field by field.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((NavigationData)obj);
    }

    /// <summary>
    /// Compares every property except EnableRandomNavigation; positions go through the static
    /// object.Equals, which defers to the position type's own Equals.
    /// </summary>
    protected bool Equals(NavigationData other)
    {
        return string.Equals(Name, other.Name) &&
               Observers == other.Observers &&
               NavigationOrder == other.NavigationOrder &&
               Equals(CurrentPlotPosition, other.CurrentPlotPosition) &&
               Equals(CurrentPrimaryObserverPosition, other.CurrentPrimaryObserverPosition) &&
               StartingPrimaryDirection == other.StartingPrimaryDirection &&
               CurrentPrimaryDirection == other.CurrentPrimaryDirection &&
               StartingSecondaryDirection == other.StartingSecondaryDirection &&
               CurrentSecondaryDirection == other.CurrentSecondaryDirection &&
               Equals(StartingPlotPosition, other.StartingPlotPosition) &&
               Pattern == other.Pattern;
    }

    /// <summary>
    /// Mixes the same fields that Equals compares, so equal instances hash alike; unchecked lets
    /// the multiply by 397 wrap on overflow instead of throwing.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = Name != null ? Name.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ Observers;
            hashCode = (hashCode * 397) ^ (int)NavigationOrder;
            hashCode = (hashCode * 397) ^ (CurrentPlotPosition != null ? CurrentPlotPosition.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (CurrentPrimaryObserverPosition != null ? CurrentPrimaryObserverPosition.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (int)StartingPrimaryDirection;
            hashCode = (hashCode * 397) ^ (int)CurrentPrimaryDirection;
            hashCode = (hashCode * 397) ^ (int)StartingSecondaryDirection;
            hashCode = (hashCode * 397) ^ (int)CurrentSecondaryDirection;
            hashCode = (hashCode * 397) ^ (StartingPlotPosition != null ? StartingPlotPosition.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (int)Pattern;
            return hashCode;
        }
    }

    /// <summary>
    /// Calls the static object.Equals, which returns true for two nulls, false when only one is
    /// null, and otherwise the overridden Equals.
    /// </summary>
    public static bool operator ==(NavigationData left, NavigationData right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(NavigationData left, NavigationData right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Flattens the positions into Range and Row integers in the record's parameter order; a
    /// starting position at range 3, row 5 is written as StartingRange 3 and StartingRow 5.
    /// </summary>
    public string Serialize()
    {
        NavigationDataRecord navigationDataRecord = new NavigationDataRecord(Name, NavigationOrder, Observers,
            StartingPlotPosition == null ? 0 : StartingPlotPosition.Range,
            StartingPlotPosition == null ? 0 : StartingPlotPosition.Row, CurrentPlotPosition.Range,
            CurrentPlotPosition.Row,
            CurrentPrimaryObserverPosition == null ? CurrentPlotPosition.Range : CurrentPrimaryObserverPosition.Range,
            CurrentPrimaryObserverPosition == null ? CurrentPlotPosition.Row : CurrentPrimaryObserverPosition.Row,
            Pattern, StartingPrimaryDirection,
            StartingSecondaryDirection, CurrentPrimaryDirection, CurrentSecondaryDirection, EnableRandomNavigation);

        return JsonSerializer.Serialize(navigationDataRecord);
    }

    /// <summary>
    /// This flat shape is used only for JSON; its property names are the keys that Serialize writes
    /// and Deserialize expects.
    /// </summary>
    private record NavigationDataRecord(string Name, NavigationOrder NavigationOrder, int Observers, int StartingRange,
        int StartingRow, int CurrentPlotRange, int CurrentPlotRow, int CurrentObserverRange, int CurrentObserverRow,
        NavigationPattern Pattern, NavigationDirection StartingPrimaryDirection,
        NavigationDirection StartingSecondaryDirection, NavigationDirection CurrentPrimaryDirection,
        NavigationDirection CurrentSecondaryDirection, bool EnableRandomNavigation);
}
