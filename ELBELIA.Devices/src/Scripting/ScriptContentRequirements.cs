/*
 * Holds regex patterns that script text must contain or must not contain, each stored as a string
 * paired with an AllowMissing flag. Nothing here compiles or evaluates the patterns. The
 * constructor copies incoming sequences into new lists, so later changes to a caller's collection
 * do not reach this object, and a null sequence becomes an empty list. The lists are exposed
 * directly, so callers can also add to them without the helper methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptContentRequirement
    {
        public ScriptContentRequirement([Localizable(false)] string regex, bool allowMissing)
        {
            Regex = regex;
            AllowMissing = allowMissing;
        }

        public bool AllowMissing { get; }

        public string Regex { get; }
    }

    public class ScriptContentRequirements
    {
        public ScriptContentRequirements(IEnumerable<ScriptContentRequirement> mustContain, IEnumerable<ScriptContentRequirement> mustNotContain)
        {
            MustContain = mustContain != null ? new List<ScriptContentRequirement>(mustContain) : new List<ScriptContentRequirement>();
            MustNotContain = mustNotContain != null ? new List<ScriptContentRequirement>(mustNotContain) : new List<ScriptContentRequirement>();
        }

        public ScriptContentRequirements()
            : this(new List<ScriptContentRequirement>(), new List<ScriptContentRequirement>())
        {
        }

        public List<ScriptContentRequirement> MustContain { get; }

        public List<ScriptContentRequirement> MustNotContain { get; }

        public void AddMustContainItem(ScriptContentRequirement requirement)
        {
            // The single-item adders reject null requirements.
            if (requirement == null) throw new ArgumentNullException(nameof(requirement));
            MustContain.Add(requirement);
        }

        public void AddMustContainItems(List<ScriptContentRequirement> mustContain)
        {
            // A null list makes AddRange throw ArgumentNullException; null entries inside a list
            // are accepted unchecked.
            MustContain.AddRange(mustContain);
        }

        public void AddMustNotContainItem(ScriptContentRequirement requirement)
        {
            if (requirement == null) throw new ArgumentNullException(nameof(requirement));
            MustNotContain.Add(requirement);
        }

        public void AddMustNotContainItems(List<ScriptContentRequirement> mustNotContain)
        {
            MustNotContain.AddRange(mustNotContain);
        }
    }
}
