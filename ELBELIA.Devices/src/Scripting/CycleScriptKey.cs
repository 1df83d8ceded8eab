/*
 * Key with value equality that pairs a cycle script type with an observer number, so it can be
 * used in hash-based collections.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    public sealed class CycleScriptKey
    {
        public CycleScriptKey(CycleScriptType cycleScriptType, int observer)
        {
            CycleScriptType = cycleScriptType;
            Observer = observer;
        }

        /// <summary>
        /// Both properties are settable, and changing one while the key sits in a dictionary or set
        /// changes its hash and equality.
        /// </summary>
        public CycleScriptType CycleScriptType { get; set; }

        public int Observer { get; set; }

        public static bool operator ==(CycleScriptKey left, CycleScriptKey right)
        {
            // Two nulls are equal through ReferenceEquals; a null left side with a non-null right
            // side is unequal.
            return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        }

        public static bool operator !=(CycleScriptKey left, CycleScriptKey right)
        {
            return !(left == right);
        }

        public bool Equals(CycleScriptKey other)
        {
            if (other is null) return false;
            return Equals(other.CycleScriptType, CycleScriptType) && other.Observer == Observer;

        }

        public override bool Equals(Object obj)
        {
            if (obj == null) return false;
            // An exact type match is required, so objects of any other type never equal a key.
            if (obj.GetType() != typeof(CycleScriptKey)) return false;
            return Equals((CycleScriptKey)obj);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields that Equals compares, so equal keys always produce
            // equal hashes.
            return CycleScriptType.GetHashCode()*397 ^ Observer;
        }
    }
}
