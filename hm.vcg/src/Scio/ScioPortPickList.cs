/*
 * Lists the serial port names present when the object is built, followed by an "Auto" entry, as
 * the choices of a pick list; string values pass through unchanged in both directions.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.VCG.Scio
{
   public class ScioPortPickList : PickListValueFormatter
   {
      private readonly List<string> _ports;

      public ScioPortPickList()
      {
         // Names are read once here, so ports attached later appear only in a new instance.
         var portNames = SerialPort.GetPortNames().Append("Auto");
         _ports = new List<string>(portNames);
      }
      #region Implementation of IPickListValueFormatter

      public override IList<string> PickListValues => _ports;

      public override int? GetValueAsInt(object value)
      {
         return 0;
      }

      public override string GetValueAsString(object value, Units unit)
      {

         return (string) value;
      }

      public override object GetValueFromInt(int value)
      {
         return "COM1";
      }

      public override object GetValueFromString(string value)
      {
         return value;
      }

      #endregion
   }
}
