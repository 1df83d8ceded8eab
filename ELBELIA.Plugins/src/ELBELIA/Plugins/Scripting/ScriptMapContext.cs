using ELBELIA.Alta.Map;

using ELBELIA.Alta.Storage.Map;

using System;



namespace ELBELIA.Plugins.Scripting

{

	/// <summary>

	/// Container object for a script to access map context information.

	/// </summary>

	public class ScriptMapContext

	{

		private readonly MapContext _context;



		/// <summary>

		/// Initialize instance using the specified <paramref name="context"/>.

		/// </summary>

		/// <param name="context">Map context to read properties from.</param>

		/// <exception cref="ArgumentNullException">

		/// <paramref name="context"/> is <c>null</c>.

		/// </exception>

		public ScriptMapContext(MapProjectContext context)

		{

			// Only the top-level context checks for null; the private constructor for the sub map
			// trusts the value it is given.
			_context = context ?? throw new ArgumentNullException(nameof(context));



			// The sub map is wrapped once here, so sub_map_context stays null when the project has
			// no sub map, and scripts must check for that.
			if(context.SubMapContext is not null)

			{

				sub_map_context = new((MapContext)context.SubMapContext);

			}

		}



		/// <summary>
		/// Used only for the sub map, which is never given a sub map of its own, so nesting stops
		/// at one level.
		/// </summary>
		private ScriptMapContext(MapContext context)

		{

			_context = context;

		}



		/// <summary>

		/// Ending range of the map.

		/// </summary>

		public int end_range => _context.MapBounds.EndRange;



		/// <summary>

		/// Ending (lowest) row of the map.

		/// </summary>

		public int end_row => _context.MapBounds.EndRow;



		/// <summary>

		/// Map name.

		/// </summary>

		public string map_name => _context.Name;



		/// <summary>

		/// Total number of ranges in the map design.

		/// </summary>

		public int ranges => _context.MapSize.RangesDeep;



		/// <summary>

		/// Total number of rows in the map design.

		/// </summary>

		public int rows => _context.MapSize.RowsWide;



		/// <summary>

		/// Starting range of the map.

		/// </summary>

		public int start_range => _context.MapBounds.StartRange;



		/// <summary>

		/// Starting (highest) row of the map.

		/// </summary>

		public int start_row => _context.MapBounds.StartRow;



		/// <summary>

		/// Context for the sub map, if any.

		/// </summary>

		public ScriptMapContext sub_map_context { get; }

	}

}
