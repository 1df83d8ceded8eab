/*
 * Holds one JSHOW line: its type and the fields after the type, with helpers that convert a field
 * by index.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JshowResponse
    {
        private readonly List<string> _data;

        public JshowResponse(JshowCommand.JshowType type)
        {
            Type = type;
            _data = new List<string>();
        }

        public IList<string> Data => _data;

        public JshowCommand.JshowType Type { get; }

        public double GetDouble(int index)
        {
            return System.Convert.ToDouble(Data[index], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert.ToInt32 uses the current culture, unlike GetDouble's invariant culture; a
        /// non-numeric field throws FormatException.
        /// </summary>
        public int GetInt(int index)
        {
            return System.Convert.ToInt32(Data[index]);
        }

        public override string ToString()
        {
            var data = string.Empty;

            foreach (var value in Data)
            {
                data = $"{data}{value}, ";
            }

            // Fields are joined with ", " and the trailing separator removed, e.g. Mask with field
            // 10 gives "Mask-10".
            return $"{Type}-{data.Trim().TrimEnd(',')}";
        }
    }
}
