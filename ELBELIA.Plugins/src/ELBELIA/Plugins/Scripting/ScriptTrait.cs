using ELBELIA.Alta.Map;
using System;

namespace ELBELIA.Plugins.Scripting
{
	/// <summary>
	/// Container object for a script to access <see cref="Trait"/> information.
	/// </summary>
	public class ScriptTrait
	{
		private readonly Trait _trait;

		/// <summary>
		/// Initializes an instance based on the given <paramref name="trait"/>.
		/// </summary>
		/// <param name="trait">The trait.</param>
		public ScriptTrait(Trait trait)
		{
			// Rejected at construction so that every property can dereference _trait without a
			// check.
			if(trait is null)
			{
				throw new ArgumentNullException(nameof(trait));
			}

			_trait = trait;
		}

		/// <summary>
		/// Gets the type of the data that the trait can hold.
		/// </summary>
		/// <value>The data type.</value>
		public DataType data_type => _trait.DataType;

		/// <summary>
		/// Gets the default value.
		/// </summary>
		/// <value>The default value.</value>
		public object default_value => _trait.DefaultValue;

		/// <summary>
		/// Gets the trait description.
		/// </summary>
		/// <value>The description.</value>
		public string description => _trait.Description;

		/// <summary>
		/// Gets the display name.
		/// </summary>
		/// <value>The display name.</value>
		public string display_name => _trait.DisplayName;

		/// <summary>
		/// Gets the length of the field when it is a string type.  0 otherwise.
		/// </summary>
		/// <value>The length of the field.</value>
		public int length => _trait.Length;

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>The name.</value>
		public string name => _trait.Name;
	}
}
