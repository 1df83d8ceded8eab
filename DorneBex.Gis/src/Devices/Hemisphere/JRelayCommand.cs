/*
 * Wraps a sentence in a JRELAY command addressed to a port, which defaults to "A". Changing Data
 * or Port rebuilds the text from both current values. The second constructor takes another
 * command's AsciiCommand text as the data.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JRelayCommand : HemisphereAsciiCommand
    {
        private string _data;
        private string _port;

        public JRelayCommand(ILogger<JRelayCommand> logger, string data = "", string port = "A")
            : base("$JRELAY", BuildSentence(data, port), logger)
        {
            _data = data;
            _port = port;
        }

        public JRelayCommand(ILogger<JRelayCommand> logger, HemisphereAsciiCommand command, string port = "A")
            : this(logger, command.AsciiCommand, port)
        {
        }

        public string Data
        {
            get => _data;
            set
            {
                _data = value;
                UpdateCommand(BuildSentence(_data, _port));
            }
        }

        public string Port
        {
            get => _port;
            set
            {
                _port = value;
                UpdateCommand(BuildSentence(_data, _port));
            }
        }

        private static string BuildSentence(string data, string port)
        {
            // Data "X" and port "B" yield $JRELAY,B,X followed by a backslash, the letter n, then
            // CR and LF; the backslash pair comes literally from the escaped "\\n".
            return $"$JRELAY,{port},{data}\\n\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            // Every field is accepted.
            return true;
        }
    }
}
