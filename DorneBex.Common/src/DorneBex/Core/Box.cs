namespace DorneBex.Core;

/// <summary>
/// Akin to an outer value containing an inner value.
/// This can be used to change the value of the inner item by reference.
/// </summary>
public class Box<T>
{
    /// <summary>
    /// Changes made through Item are seen by every holder of the same Box, even when T is a value
    /// type.
    /// </summary>
    public Box(T value)
    {
        Item = value;
    }

    public T Item { get; set; }
}
