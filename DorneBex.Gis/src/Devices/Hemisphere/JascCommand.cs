/*
 * Builds JASC commands that ask the receiver to output a message at a given rate, each expecting a
 * bare prompt as its reply. One constructor takes a message and an update rate. The other two
 * request rate 1, either for an NMEA sentence with a GP prefix or for a talker followed by message
 * numbers. The per-port variants append ports A, B and U in turn to the same command, with the
 * same flag for each.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JascCommand : HemispherePortAwareCommand
{
    public JascCommand(string message, ReceiverUpdateRates rate, ILogger<JascCommand> logger) : base($"JASC,{message}", $"$JASC,{message},{rate.AsHemisphereString()}\r\n", logger)
    {
        Rate = rate;
        FixedResponse = "$>\r\n";
    }

    /// <summary>
    /// The sentence name is upper-cased, so a member named Gga gives "$JASC,GPGGA,1".
    /// </summary>
    public JascCommand(HemisphereNmeaSentences nmeaString, ILogger<JascCommand> logger) : base($"JASC,GP{nmeaString.ToString().ToUpperInvariant()}",
        $"$JASC,GP{nmeaString.ToString().ToUpperInvariant()},1{HemisphereAsciiCommand.EndOfMessage}", logger)
    {
        FixedResponse = "$>\r\n";
        Rate = ReceiverUpdateRates.One;
    }

    /// <summary>
    /// Construct a JASC Command 
    /// </summary>
    /// <param name="talker"> RTCM 23 Stream = RT; RTCM 3.x messages = RD; Subscription messages = GN</param>
    /// <param name="nmeaString"> i.e. "1001,1002,1003" for RTCM 3.x or "20" for RTCM 2.3</param>
    /// <param name="logger"></param>
    public JascCommand(string talker, string nmeaString, ILogger<JascCommand> logger) :
        base($"JASC,{talker}{nmeaString}", $"$JASC,{talker}{nmeaString},1{HemisphereAsciiCommand.EndOfMessage}", logger)
    {
        FixedResponse = "$>\r\n";
        Rate = ReceiverUpdateRates.One;
    }


    public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
    {
        var commands = new Dictionary<Port, string>();
        commands.Add(Port.PORTA, AppendPortToCommand(command, Port.PORTA, false));
        commands.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, false));
        commands.Add(Port.PORTU, AppendPortToCommand(command, Port.PORTU, false));
        return commands;
    }

    /// <summary>
    /// No reply field is stored.
    /// </summary>
    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        return false;
    }
}
