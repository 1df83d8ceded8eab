using System;

namespace DorneBex.Core.Units
{
	/// <summary>
	/// Event args for unit find event.
	/// </summary>
	public class FindUnitEventArgs : EventArgs
	{
		/// <summary>
		/// Handlers set Unit to answer; it stays null if no handler does.
		/// </summary>
		public FindUnitEventArgs(string unitName)
		{
			UnitName = unitName;
		}

		/// <summary>
		/// Gets and sets the <see cref="Unit"/> object.  Set this to return a unit.
		/// </summary>
		public Unit? Unit { get; set; }
		/// <summary>
		/// Gets the string containing the unit name passed in by the caller.
		/// </summary>
		public string UnitName { get; }
	}
}
