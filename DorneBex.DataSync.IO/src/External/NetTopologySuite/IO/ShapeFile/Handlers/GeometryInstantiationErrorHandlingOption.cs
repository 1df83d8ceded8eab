namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Handlers;

/// <summary>
/// An option indicating what behavior should be exhibited when instantiating a geomtery fails.
/// </summary>
public enum GeometryInstantiationErrorHandlingOption
{
    /// <summary>
    /// The error will be exposed back to the user as an exception.
    /// </summary>
    ThrowException = 0,
    /// <summary>
    /// The geometry will be set to empty.
    /// </summary>
    Empty = 1,
    /// <summary>
    /// An attempt will be made to correct the geometry automatically.
    /// </summary>
    TryFix = 2,
    /// <summary>
    /// The geometry will be set to null.
    /// </summary>
    Null = 3
}
