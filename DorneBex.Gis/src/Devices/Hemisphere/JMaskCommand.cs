/*
 * Holds a JMASK command whose single integer argument starts at 5 and is resent as
 * "$JMASK,<value>" whenever Value changes, expecting the "$>" reply; the first field of a parsed
 * reply feeds back into Value.
 */
using System;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JMaskCommand : HemisphereAsciiCommand
    {
        private int _value;

        public JMaskCommand(ILogger<JMaskCommand> logger)
            : base("JMASK", "$JMASK,5\r\n", logger)
        {
            _value = 5;
            FixedResponse = "$>\r\n";
        }

        public int Value
        {
            get => _value;
            set
            {
                _value = value;
                UpdateCommand("$" + CommandId + "," + _value + "\r\n");
            }
        }

        public JMaskCommand WithValue(int value)
        {
            Value = value;
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            if (fieldIndex == 0)
            {
                // Convert.ToInt32 throws on non-numeric text rather than returning false; "10"
                // sets Value to 10 and the command text to "$JMASK,10\r\n".
                Value = Convert.ToInt32(fieldData);
                return true;
            }

            return false;
        }
    }
}
