/*
 * Builds JMODE sentences in two forms. One is a set command "$JMODE,<MODE>,YES", or NO once
 * disabled, which expects the fixed "$>" reply. The other is a bare "$JMODE" query whose reply
 * fields are collected as enabled modes. The _query flag chosen by the constructor decides which
 * parsing path OnFieldParsed takes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    internal class JModeCommand : HemisphereAsciiCommand
    {
        public const string JModePrefix = "JMODE";
        private readonly JMode _mode;
        private readonly bool _query;
        private bool _isDisabled;

        public List<JMode> EnabledModes = [];

        /// <summary>
        /// The mode name is upper-cased invariantly, so JMode.SureTrack becomes
        /// "$JMODE,SURETRACK,YES\r\n".
        /// </summary>
        public JModeCommand(JMode mode, ILogger<JModeCommand> logger)
            : base("JMODE," + mode.ToString().ToUpperInvariant(), "$JMODE," + mode.ToString().ToUpperInvariant() + ",YES\r\n", logger)
        {
            _mode = mode;
            FixedResponse = "$>\r\n";
        }

        public JModeCommand(ILogger<JModeCommand> logger)
            : base("JMODE", "$JMODE\r\n", logger)
        {
            // No FixedResponse is set here, so the reply's fields go through OnFieldParsed and
            // ParseQueryResponse.
            _query = true;
        }

        public bool IsDisabled
        {
            get => _isDisabled;
            set
            {
                // Setting the flag rewrites the outgoing text: true sends NO and false sends YES
                // for the stored mode.
                _isDisabled = value;
                var sv = _isDisabled ? "NO" : "YES";
                UpdateCommand("$JMODE," + _mode.ToString().ToUpperInvariant() + "," + sv + "\r\n");
            }
        }

        public JModeCommand AsDisabled()
        {
            IsDisabled = true;
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            if (_query)
            {
                return ParseQueryResponse(fieldData, fieldIndex);
            }

            // Any field other than YES or NO leaves the flag unchanged but still counts as parsed.
            if (fieldData == "YES")
            {
                IsDisabled = false;
            }
            else if (fieldData == "NO")
            {
                IsDisabled = true;
            }

            return true;
        }

        private bool ParseQueryResponse(string fieldData, int fieldIndex)
        {
            // Matching ignores case, so "suretrack" and "SURETRACK" map to the same member; a
            // field that fails is logged and rejected.
            if (Enum.TryParse(fieldData, true, out JMode mode))
            {
                EnabledModes.Add(mode);
                return true;
            }

            Logger.LogDebug("{MethodName}: Parse failed, fieldData = {FieldData}", nameof(ParseQueryResponse), fieldData);
            return false;
        }
    }
}
