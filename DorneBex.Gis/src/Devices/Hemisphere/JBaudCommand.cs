/*
 * Builds a JBAUD command that sets a baud rate, starting at 115200 with no port and no reply
 * expected. AtRate and ForPort each rebuild the command text and its expected echo, and return the
 * same instance so calls can be chained. The per-port variants give port A a fixed 115200 command
 * with SAVE, port B the current command with its port appended, and port U an empty string.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JBaudCommand : HemispherePortAwareCommand
{
    public JBaudCommand(ILogger<JBaudCommand> logger) : base("JBAUD", $"$JBAUD,{(int)Devices.BaudRate.B115200}\r\n", logger)
    {
        BaudRate = BaudRate.B115200;
        HasReply = false;
    }
        
    public BaudRate BaudRate { get; protected set; }
    public string TargetPort { get; protected set; }

    public JBaudCommand AtRate(BaudRate rate)
    {
        BaudRate = rate;
        InvalidateCommand();
        return this;
    }

    public JBaudCommand ForPort(string portName)
    {
        TargetPort = portName;
        InvalidateCommand();
        return this;
    }

    public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
    {
        var commands = new Dictionary<Port, string>();
        commands.Add(Port.PORTA, $"{commandId},{115200},{Port.PORTA},{SAVE}{EndOfMessage}");
        commands.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, true));
        commands.Add(Port.PORTU, string.Empty);
        return commands;
    }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        return false;
    }

    private void InvalidateCommand()
    {
        // With no port, the command is the id and the rate. A port name is added as a third field.
        // The expected response is that same text after a "$>" prompt.
        var command = string.IsNullOrEmpty(TargetPort) ? $"{CommandId},{(int)BaudRate}{EndOfMessage}" : $"{CommandId},{(int)BaudRate},{TargetPort}{EndOfMessage}";
        UpdateCommand($"${command}");
        FixedResponse = $"$>{command}";
    }
}
