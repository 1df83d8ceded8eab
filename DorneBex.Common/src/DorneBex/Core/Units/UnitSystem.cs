/*
 * Distinguishes imperial (0) from metric (1) units, so an unset field holds Imperial by default.
 */
namespace DorneBex.Core.Units;

public enum UnitSystem
{
	Imperial = 0,
	Metric = 1,
}
