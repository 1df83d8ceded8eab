/*
 * Collects the receiver's configuration report, a run of JSHOW lines with no closing marker, into
 * a dictionary keyed by line type. OnFieldParsed reads field 0 as the type and gathers later
 * fields into CurrentData, stored when the next line's data begins or the report ends. ProcessChar
 * turns each completed line into Handled and resets parsing for the next one; the first later line
 * without the JSHOW id ends the report, and TryParse then returns CompleteWithRemainder. OnSend
 * registers a JK handler for the second request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JshowCommand : HemisphereAsciiCommand
    {

        /// <summary>
        /// Line types; field 0 of a line is matched against their upper-case names, e.g. "THISPORT"
        /// selects ThisPort.
        /// </summary>
        public enum JshowType
        {
            Unknown,
            Baud,
            Asc,
            Diff,
            Alt,
            Limit,
            Mask,
            Pos,
            Air,
            Smooth,
            Freq,
            Age,
            Conf,
            Bin,
            Gp,
            ThisPort,
            Modes,
            Complete
        }

        public const string ID = "JSHOW";
        public const string ID2 = "JK";


        private readonly ILoggerFactory _loggerFactory;
        private readonly Dictionary<string, JshowType> _mappings = new Dictionary<string, JshowType>();

        /// <summary>
        /// Set once a non-JSHOW line follows handled data; TryParse checks it to report completion.
        /// </summary>
        private bool _completeCommand;

        //One our hav each JshowType hase been handled the command appears to not receiver another command termination.
        private bool _hasHandledData;

        /// <summary>
        /// Both requests go out in one write; the JK reply is handled by the JkCommand registered
        /// in OnSend.
        /// </summary>
        public JshowCommand(ILoggerFactory loggerFactory) : base(ID, "$JSHOW\r\n$JK\r\n", loggerFactory)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            // Keys are upper case only, so a type field in lower case is not recognised.
            foreach (var value in Enum.GetValues(typeof(JshowType)).Cast<JshowType>())
            {
                _mappings.Add(value.ToString().ToUpperInvariant(), value);
            }

            Timeout = TimeSpan.FromSeconds(4);
        }

        /// <summary>
        /// Parses the ThisPort name case-insensitively; with no response, no ThisPort line or an
        /// unknown name, the default Port value is returned.
        /// </summary>
        public Port ConnectedPort
        {
            get
            {
                var portName = this.GetThisPortName();
                
                Enum.TryParse(portName, true, out Port result);

                return result;
            }
        }

        public Boolean Expired { get; set; }
        
        /// <summary>
        /// Stays null until the first data field arrives, so Response is null before any JSHOW data
        /// has been parsed.
        /// </summary>
        private Dictionary<JshowType, List<JshowResponse>> InternalResponseData { get; set; }

        protected JshowResponse CurrentData { get; private set; }
        protected JshowType CurrentType { get; private set; }

        public IReadOnlyDictionary<JshowType, List<JshowResponse>> Response => InternalResponseData;

        public DateTime? ReceiveTime { get; private set; }

        /// <summary>
        /// Rebuilds the report from parsed entries, e.g. a Baud entry with fields 19200 and PORTA
        /// gives "$&gt;JSHOW,Baud-19200, PORTA".
        /// </summary>
        public override string ResponseString
        {
            get
            {
                var builder = new StringBuilder();
                foreach (var pair in InternalResponseData ?? new Dictionary<JshowType, List<JshowResponse>>())
                {
                    foreach (var value in pair.Value)
                    {
                        builder.AppendLine($"$>JSHOW,{value}");
                    }
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Chooses a baud rate from the Baud lines: when not configuring the connected port, the
        /// first line whose second field is OTHER; when configuring it, the first line holding only
        /// a rate or naming the connected port, else the zero BaudRate value; when connected on
        /// PORTU, the PORTB line; otherwise Unspecified. A non-numeric rate becomes 0 in the
        /// TryParse branches, while GetInt throws FormatException.
        /// </summary>
        internal static protected BaudRate GetBaudRate(IReadOnlyDictionary<JshowType, List<JshowResponse>> response, HemisphereReceiver hemisphere)
        {
            if (response != null && response.ContainsKey(JshowType.Baud))
            {
                var baudList = response[JshowType.Baud];
                JshowResponse value;

                if (!hemisphere.IsConfiguringConnectedPort && baudList.Exists(x => x.Data.Count > 1 && x.Data[1] == "OTHER"))
                {
                    value = baudList.First(x => x.Data.Count > 1 && x.Data[1] == "OTHER");
                    Int32.TryParse(value.Data[0], out int baud);

                    return (BaudRate)baud;
                }

                if (hemisphere.IsConfiguringConnectedPort)
                {
                    return baudList.Where(baudConfig => baudConfig.Data.Count == 1 || (baudConfig.Data.Count == 2 && baudConfig.Data[1] == hemisphere.ConnectedPort.ToString())).Select(baudConfig => (BaudRate)baudConfig.GetInt(0)).FirstOrDefault();
                }
                if (hemisphere.ConnectedPort == Port.PORTU)
                {
                    //I observed BaudRate, "PORTB", BaudRate, "PORTU"
                    value = baudList.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == Port.PORTB.ToString());
                    if (value != null)
                    {
                        Int32.TryParse(value.Data[0], out int baud);

                        return (BaudRate)baud;
                    }
                }
            }

            return BaudRate.Unspecified;
        }

        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            var parseResult = base.TryParse(args);

            // Once ProcessChar has seen the end of the report, the base result is replaced so the
            // pending text goes on to other handlers.
            if (_completeCommand)
            {
                parseResult = ParseResult.CompleteWithRemainder;
            }

            return parseResult;
        }

        protected internal override Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            if (receiver is GnssReceiver gnssReceiver)
            {
                // Only a GnssReceiver gets the JkCommand for the $JK request sent alongside JSHOW.
                gnssReceiver.SetupCommandHandler(new JkCommand(_loggerFactory.CreateLogger<JkCommand>()));
            }
            return base.OnSend(receiver, originatesAtConfiguration);
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            if (fieldIndex == 0)
            {
                if (_mappings.ContainsKey(fieldData))
                {
                    CurrentType = _mappings[fieldData];
                    return true;
                }

                Logger.LogWarning("Unsupported JSHOW type {FieldData}", fieldData);
                return false;
            }

            if (InternalResponseData == null)
            {
                InternalResponseData = new Dictionary<JshowType, List<JshowResponse>>();
            }

            // The first data field of a new line stores the previous line's entry, so each entry
            // holds one line's fields; the last line is stored only by the flush in ProcessChar.
            if (fieldIndex == 1 && CurrentData != null)
            {
                AddResponseData();
            }

            if (CurrentData == null)
            {
                CurrentData = new JshowResponse(CurrentType);
            }

            CurrentData.Data.Add(fieldData);

            // Fields of a line typed Unknown are still collected but reported as not accepted.
            return CurrentType != JshowType.Unknown;


        }

        private void AddResponseData()
        {
            // Several lines of one type, such as one Baud line per port, are appended to that
            // type's list in arrival order.
            if (InternalResponseData.ContainsKey(CurrentData.Type))
            {
                InternalResponseData[CurrentData.Type].Add(CurrentData);
            }
            else
            {
                InternalResponseData.Add(CurrentData.Type, new List<JshowResponse> { CurrentData });
            }
            CurrentData = null;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var result = base.ProcessChar(ch, args);

            if (result == ParseResult.Complete
                ||
                result == ParseResult.CompleteWithRemainder)
            {
                // Arrival is estimated as now minus the elapsed time, and the earliest estimate
                // over all lines is kept.
                var currentTime = DateTime.Now;
                var dataTime = currentTime.Subtract(GetCurrentElapsed());

                if (ReceiveTime == null || dataTime < ReceiveTime)
                {
                    ReceiveTime = dataTime;
                }

                _hasHandledData = true;
                // A finished line is not the end of the command: it is reported as Handled, and
                // State, ResponseData and the field index are reset so the next line parses from
                // its start.
                result = ParseResult.Handled;
                State = ParseState.None;
                Logger.LogDebug("Handled JSHOW data {Response}", GetResponseString().Trim());
                ResponseData.Clear();
                ResetFieldIndex();
            }
            //We need an indication the command is complete, but do not have one
            else if (result == ParseResult.FailedCommandId && _hasHandledData)
            {
                var currentTime = DateTime.Now;
                var dataTime = currentTime.Subtract(GetCurrentElapsed());
                
                if (ReceiveTime != null && dataTime < ReceiveTime)
                {
                    ReceiveTime = dataTime;
                }
                
                // The first line after handled data that lacks the JSHOW id marks the end, so
                // TryParse reports CompleteWithRemainder from here on.
                _completeCommand = true;

                //Flush rest of data
                if (CurrentData != null && CurrentData.Data.Count > 0)
                {
                    Logger.LogDebug("Handled JSHOW data {Response}", GetResponseString().Trim());
                    AddResponseData();
                }
            }

            return result;
        }
    }
}
