using System.Collections.Generic;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Queries or sets which signals the receiver includes or excludes; the reply lists the signal
    /// names after the INCLUDE or EXCLUDE field.
    /// </summary>
    public class JSignalCommand : HemisphereAsciiCommand
    {
        public enum JSignals
        {
            All, //All signals that the current model supports.
            L1C, //L 1C GPS L 1 Civilian Code.
            L1Ca, //L 1CAGPS L 1 Coarse / Acquisition Code.
            L1P, //L 1P GPS L 1 Precision Code.
            L2P, //L 2P GPS L 2 Precision Code.
            L2C, //L 2C GPS L 2 Civilian Code.
            L5, //L 5 GPS L 5 Very high power signal.
            QZSL1CA,
            QZSL2C,
            QZSL5,
            G1, //G 1 GLONASS GLONASS L 1 Civilian Code.
            G2, //G 2 GLONASS GLONASS L 2 Civilian Code.
            G3OC, //G 3OC GLONASS
            E1Bc, //E 1 BC Galileo L 1 Civilian Code.
            E5A, //E 5A Galileo L 5, (E5a) Civilian narrow band
            E5B, //E 5B Galileo L 5, (E5b) Civilian wide band signal.
            E5ALT, //E 5 ALT Galileo L 5 signal with similar benefits as the QZSS L 5.
            E6BC, //E 6 BC Galileo E 6 Government Signal.
            B1, //B 1 BeiDou BeiDou’s primary signal for civil users.
            B2, //B 2BeiDou
            B3, //B 3BeiDou
            B2A, //B 2A BeiDou BeiDou’s primary L 5 signal for civil users. Intended to be interoperable with GPS L 5.
            B2B, //B 2B BeiDou
            B1C, //B 1C BeiDou Primary L1 signal that is interoperable with GPS L1C.
            B2ACE, //B 2ACE BeiDou
            IRNL5, //IRN L5 NavIC/IRNSS
        }

        public enum JSignalType
        {
            Include,
            Exclude
        }

        public const string CommandID = "JSIGNAL";

        private List<JSignals> _response = new List<JSignals>();

        /// <summary>
        /// With no signal list this sends a query for the included signals.
        /// </summary>
        protected JSignalCommand(ILogger<JSignalCommand> logger) : this("INCLUDE", logger) { }

        protected JSignalCommand(string commandData, ILogger<JSignalCommand> logger) : base(CommandID, $"$JSIGNAL,{commandData}\r\n", logger)
        {
        }

        public JSignals[] Response => _response?.ToArray();

        /// <summary>
        /// Decided from the command text, so it matches the query or setting that was sent.
        /// </summary>
        public JSignalType Type
        {
            get
            {
                if (AsciiCommand?.ToUpperInvariant().Contains("EXCLUDE") ?? false)
                    return JSignalType.Exclude;

                return JSignalType.Include;
            }
        }

        public static JSignalCommand ExcludeQuery(ILogger<JSignalCommand> logger)
        {
            return new JSignalCommand("EXCLUDE", logger);
        }

        public static JSignalCommand IncludeQuery(ILogger<JSignalCommand> logger)
        {
            return new JSignalCommand(logger);
        }

        public static JSignalCommand WithExclude(ILogger<JSignalCommand> logger, params JSignals[] signals)
        {
            var signalsString = GetSignalString(signals);
            // Setting commands expect only the "$>" prompt as their reply.
            return new JSignalCommand($"EXCLUDE,{signalsString}", logger){FixedResponse = "$>\r\n"};
        }

        public static JSignalCommand WithInclude(ILogger<JSignalCommand> logger, params JSignals[] signals)
        {
            var signalsString = GetSignalString(signals);
            return new JSignalCommand($"INCLUDE,{signalsString}", logger) { FixedResponse = "$>\r\n"};
        }

        /// <summary>
        /// Gives upper-case names joined by commas, for example "L1CA,G1"; an empty array gives an
        /// empty string.
        /// </summary>
        private static string GetSignalString(JSignals[] signals)
        {
            var b = new StringBuilder();
            foreach (JSignals signal in signals)
            {
                if (b.Length > 0)
                    b.Append(",");

                b.Append(signal.ToString().ToUpperInvariant());
            }

            return b.ToString();
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            // Field 0 starts a fresh list, so a repeated reply does not stack signals. When it
            // echoes the command type it is accepted without being added.
            if (_response == null || fieldIndex == 0)
            {
                _response = new List<JSignals>();
                if (fieldData.ToUpperInvariant() == Type.ToString().ToUpperInvariant())
                    return true;
            }

            // Unknown names are skipped. The field is still accepted as long as at least one
            // signal has been collected.
            switch (fieldData?.ToUpperInvariant())
            {
                case "ALL":
                    _response.Add(JSignals.All);
                    break;
                case "L1C":
                    _response.Add(JSignals.L1C);
                    break;
                case "L1CA":
                    _response.Add(JSignals.L1Ca);
                    break;
                case "L1P":
                    _response.Add(JSignals.L1P);
                    break;
                case "L2P":
                    _response.Add(JSignals.L2P);
                    break;
                case "L2C":
                    _response.Add(JSignals.L2C);
                    break;
                case "L5":
                    _response.Add(JSignals.L5);
                    break;
                case "QZSL1CA":
                    _response.Add(JSignals.QZSL1CA);
                    break;
                case "QZSL2C":
                    _response.Add(JSignals.QZSL2C);
                    break;
                case "QZSL5":
                    _response.Add(JSignals.QZSL5);
                    break;
                case "G1":
                    _response.Add(JSignals.G1);
                    break;
                case "G2":
                    _response.Add(JSignals.G2);
                    break;
                case "G3OC":
                    _response.Add(JSignals.G3OC);
                    break;
                case "E1BC":
                    _response.Add(JSignals.E1Bc);
                    break;
                case "E5A":
                    _response.Add(JSignals.E5A);
                    break;
                case "E5B":
                    _response.Add(JSignals.E5B);
                    break;
                case "E5ALT":
                    _response.Add(JSignals.E5ALT);
                    break;
                case "E6BC":
                    _response.Add(JSignals.E6BC);
                    break;
                case "B1":
                    _response.Add(JSignals.B1);
                    break;
                case "B2":
                    _response.Add(JSignals.B2);
                    break;
                case "B3":
                    _response.Add(JSignals.B3);
                    break;
                case "B2A":
                    _response.Add(JSignals.B2A);
                    break;
                case "B2B":
                    _response.Add(JSignals.B2B);
                    break;
                case "B1C":
                    _response.Add(JSignals.B1C);
                    break;
                case "B2ACE":
                    _response.Add(JSignals.B2ACE);
                    break;
                case "IRNL5":
                    _response.Add(JSignals.IRNL5);
                    break;
            }

            return _response.Count > 0;
        }
    }
}
