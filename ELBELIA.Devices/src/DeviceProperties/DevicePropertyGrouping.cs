using System;

namespace ELBELIA.Devices.DeviceProperties;

/// <summary>
/// Determines the device property grouping
/// </summary>
public class DevicePropertyGrouping
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyGrouping"/> class.
    /// </summary>
    /// <param name="categoryName">Name of the category.</param>
    public DevicePropertyGrouping(string categoryName)
        : this(categoryName, string.Empty, 0, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyGrouping"/> class.
    /// </summary>
    /// <param name="categoryName">Name of the category.</param>
    /// <param name="categorySortOrder">The category sort order.</param>
    public DevicePropertyGrouping(string categoryName, int categorySortOrder)
        : this(categoryName, string.Empty, categorySortOrder, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyGrouping"/> class.
    /// </summary>
    /// <param name="categoryName">Name of the category.</param>
    /// <param name="groupName">Name of the group.</param>
    public DevicePropertyGrouping(string categoryName, string groupName)
        : this(categoryName, groupName, 0, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyGrouping"/> class.
    /// </summary>
    /// <param name="categoryName">Name of the category.</param>
    /// <param name="groupName">Name of the group.</param>
    /// <param name="categorySortOrder">The category sort order.</param>
    public DevicePropertyGrouping(string categoryName, string groupName, int categorySortOrder)
        : this(categoryName, groupName, categorySortOrder, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyGrouping"/> class.
    /// </summary>
    /// <param name="categoryName">Name of the category.</param>
    /// <param name="groupName">Name of the group.</param>
    /// <param name="categorySortOrder">The category sort order.</param>
    /// <param name="groupSortOrder">The group sort order.</param>
    public DevicePropertyGrouping(string categoryName, string groupName, int categorySortOrder, int groupSortOrder)
    {
        // Empty as well as null category names throw, both as ArgumentNullException.
        if (string.IsNullOrEmpty(categoryName))
            throw new ArgumentNullException(nameof(categoryName));

        // Display names start equal to the fixed names and may be changed later; the names
        // themselves cannot.
        CategoryDisplayName = CategoryName = categoryName;
        // A null or empty group name is allowed, unlike the category name.
        GroupDisplayName = GroupName = groupName;
        CategorySortOrder = categorySortOrder;
        GroupSortOrder = groupSortOrder;
    }

    /// <summary>
    /// Gets the name of the category display.
    /// </summary>
    /// <value>The name of the category display.</value>
    public string CategoryDisplayName { get; set; }

    /// <summary>
    /// Gets the name of the category.
    /// </summary>
    /// <value>The name of the category.</value>
    public string CategoryName { get; }

    /// <summary>
    /// Gets the category sort order.
    /// </summary>
    /// <value>The category sort order.</value>
    public int CategorySortOrder { get; }

    /// <summary>
    /// Gets the name of the group display.
    /// </summary>
    /// <value>The name of the group display.</value>
    public string GroupDisplayName { get; set; }

    /// <summary>
    /// Gets the name of the group.
    /// </summary>
    /// <value>The name of the group.</value>
    public string GroupName { get; }

    /// <summary>
    /// Gets the group sort order.
    /// </summary>
    /// <value>The group sort order.</value>
    public int GroupSortOrder { get; }
}
