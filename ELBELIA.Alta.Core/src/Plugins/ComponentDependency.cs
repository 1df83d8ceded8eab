/*
 * Plain data holder naming a component by id and name, with its lowest accepted version.
 */
using System;

namespace ELBELIA.Alta.Plugins
{
    public class ComponentDependency
    {
        public Guid ComponentId { get; set; }
        public string ComponentName { get; set; }
        public Version MinimumComponentVersion { get; set; }
    }
}
