/*
 * Builds the JCONN command that connects two ports, or sends X for the single-argument form, and
 * never waits for or accepts a reply.
 */
using System;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
	public class JConnCommand : HemisphereAsciiCommand
	{
		public JConnCommand(Port portA, Port portB, ILogger<JConnCommand> logger) : this(portA.ToString(), portB.ToString(), logger) { }
		public JConnCommand(string portA, string portB, ILogger<JConnCommand> logger) : base("JCONN", $"$JCONN,{portA},{portB}\r\n", logger)
		{
			HasReply = false;
		}

		public JConnCommand(ILogger<JConnCommand> logger) : base("JCONN", "$JCONN,X\r\n", logger)
		{
			HasReply = false;
		}

		/// <summary>
		/// Every reply field is rejected; with HasReply false no reply is expected.
		/// </summary>
		protected override Boolean OnFieldParsed(String fieldData, Int32 fieldIndex)
		{
			return false;
		}
	}
}
