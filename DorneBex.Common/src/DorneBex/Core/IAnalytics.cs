/*
 * Records named analytics events with optional properties, and sets which user account the events
 * are attributed to.
 */
namespace DorneBex.Core
{
	using System.Collections.Generic;

	public interface IAnalytics
	{
		void TrackEvent(string name, IDictionary<string, string> properties = null);

		void UpdateActiveUser(string activeAccountUserAccountId, string activeAccountEmail);
	}
}
