/*
 * Marks a property that StatefulRpdoHandler fills from the whole byte at ByteIndex of an incoming
 * RPDO payload.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System;

    [AttributeUsage(AttributeTargets.Property)]
    internal class PdoByteAttribute : Attribute
    {
        public PdoByteAttribute(int byteIndex)
        {
            this.ByteIndex = byteIndex;
        }

        public int ByteIndex { get;  }
    }
}
