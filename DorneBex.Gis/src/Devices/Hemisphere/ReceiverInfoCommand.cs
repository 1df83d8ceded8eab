/*
 * Requests receiver identification with $JI and checks the comma-separated reply one field at a
 * time. OnFieldParsed receives each field with its zero-based index and stores it in the matching
 * property. Returning false rejects the field. Every field is also appended to a builder so that
 * ResponseString can rebuild the reply, while FullResponse formats the stored properties into one
 * summary line.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;

namespace DorneBex.Gis.Devices.Hemisphere;

public class ReceiverInfoCommand : HemisphereAsciiCommand
{
    public ReceiverInfoCommand(ILogger<ReceiverInfoCommand> logger) : base("JI", "$JI\r\n", logger) { }

    public string DspVersion { get; private set; }
    public int FleetNumber { get; private set; }
    public string FullResponse =>
        $"SerialNumber: {SerialNumber}, FleetNumber: {FleetNumber}, HardwareVersion: {HardwareVersion}, " +
        $"ProductionDateCode: {ProductionDateCode:D}, SubscriptionBeginDateCode: {SubscriptionBeginDateCode}, " +
        $"SubscriptionExpireDateCode: {SubscriptionExpireDateCode}, SoftwareVersionNumber: {SoftwareVersionNumber}, " +
        $"DspVersion: {DspVersion}";
    public string HardwareVersion { get; private set; }
    public DateTime ProductionDateCode { get; private set; }
    /// <summary>
    /// Adds the "$&gt;JI," prefix back and drops the comma that follows the last field. This needs
    /// at least one parsed field, since an empty builder cannot lose its last character.
    /// </summary>
    public override string ResponseString => "$>JI," + _replyBuilder.ToString()[..^1];
    public string SerialNumber { get; private set; }
    public string SoftwareVersionNumber { get; private set; }
    public string SubscriptionBeginDateCode { get; private set; }
    public string SubscriptionExpireDateCode { get; private set; }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // The field is appended before it is checked, so the rebuilt reply also contains a field
        // that gets rejected.
        _replyBuilder.Append(fieldData).Append(',');
        switch (fieldIndex)
        {
            case 0:
                SerialNumber = fieldData;
                return !string.IsNullOrEmpty(SerialNumber);
            case 1:
                if (!int.TryParse(fieldData, out var fleet))
                    return false;

                FleetNumber = fleet;
                return true;
            case 2:
                HardwareVersion = fieldData;
                return !string.IsNullOrEmpty(HardwareVersion);
            case 3:
                // The date must be exactly day, month and four-digit year with no separators. For
                // example, "15032019" becomes 15 March 2019, read as UTC.
                if (!DateTime.TryParseExact(fieldData, ProductionDateParseFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
                    return false;

                ProductionDateCode = date;
                return true;
            case 4:
                if (!IsSubscriptionDateValid(fieldData))
                    return false;

                SubscriptionBeginDateCode = fieldData;
                return true;
            case 5:
                if (!IsSubscriptionDateValid(fieldData))
                    return false;

                SubscriptionExpireDateCode = fieldData;
                return true;
            case 6:
                SoftwareVersionNumber = fieldData;
                return !string.IsNullOrEmpty(SoftwareVersionNumber);
            case 7:
                DspVersion = fieldData;
                return !string.IsNullOrEmpty(DspVersion);
            // The reply holds eight fields, indexes 0 to 7, and any extra field is rejected.
            default:
                return false;
        }
    }

    /// <summary>
    /// Only checks that there are three slash-separated integer parts, not their ranges.
    /// "99/99/9999" passes, and the text is stored unconverted.
    /// </summary>
    private bool IsSubscriptionDateValid(string date)
    {
        var splitDate = date.Split('/');
        return splitDate.Length == 3 &&
            int.TryParse(splitDate[0], out _) && 
            int.TryParse(splitDate[1], out _) && 
            int.TryParse(splitDate[2], out _);
    }

    public const string ID = "JI";

    private const string ProductionDateParseFormat = "ddMMyyyy";
    private readonly StringBuilder _replyBuilder = new();
}
