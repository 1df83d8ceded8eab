/*
 * Carries a project seed template to event handlers, with flags for handling state and inherited
 * async handling tasks.
 */
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync
{
	public class PreviewSeedEventArgs : SimpleAsyncEventArgs
	{
		public PreviewSeedEventArgs( ProjectTemplate seedData )
		{
			SeedData = seedData;
		}

		public ProjectTemplate SeedData { get; set; }
		public bool Handled { get; set; }
		public bool Handling { get; set; }
	}
}
