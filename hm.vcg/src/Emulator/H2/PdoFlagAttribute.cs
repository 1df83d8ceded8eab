/*
 * Marks a property that StatefulRpdoHandler sets to true or false from one bit of an RPDO payload:
 * bit BitIndex, where 0 is least significant, of byte ByteIndex.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System;

    [AttributeUsage(AttributeTargets.Property)]
    internal class PdoFlagAttribute : Attribute
    {
        public PdoFlagAttribute(int byteIndex, int bitIndex)
        {
            this.ByteIndex = byteIndex;
            this.BitIndex = bitIndex;
        }

        public int BitIndex { get;  }
        public int ByteIndex { get;  }
    }
}
