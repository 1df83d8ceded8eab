using Microsoft.Extensions.Logging;
using System.Text;

namespace DorneBex.Gis.Devices.Hemisphere;

public class JWaasPrnCommand : HemisphereAsciiCommand
{
    public const string ID = "JWAASPRN";

    private static readonly string BaseCommand = $"${ID}\r\n";

    public List<string> CurrentPrnCodes { get; set; } = [];

    private SBAS _mode;

    public JWaasPrnCommand(ILogger<JWaasPrnCommand> logger) : base(ID, BaseCommand, logger)
    {
        // The timeout is 2 seconds.
        Timeout = TimeSpan.FromSeconds(2);
    }
    
    public SBAS Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            // Setting Mode rebuilds the outgoing command. Parsing assigns _mode directly, so a
            // reply never changes the command.
            UpdateCommandMode();
        }
    }

    protected override bool OnFieldParsed(string fieldData, int fieldIndex)
    {
        // A non-numeric field parses as 0, so it is matched against clusters as PRN 0.
        int.TryParse(fieldData, out var fieldDataNumber);
        
        var preferredClusters = SbasCluster.SbasClusters.Where(cluster => cluster.PrnCodes.Contains(fieldDataNumber));
        var sbasClusters = preferredClusters as SbasCluster[] ?? preferredClusters.ToArray();
        // The mode is set only when the PRN belongs to exactly one cluster. A PRN shared by
        // several clusters, or by none, leaves the mode unchanged.
        var numberOfMatchingClusters = sbasClusters.Length;
        
        // CurrentPrnCodes collects the fields from the reply without duplicates and without AUTO.
        // It is never cleared in this class, so codes from earlier replies remain.
        if (!fieldData.Contains("AUTO") && !CurrentPrnCodes.Contains(fieldData))
        {
            CurrentPrnCodes.Add(fieldData);
        }
        
        // THedge starts with the * field, ie *4 when set to WAAS, *139 when set to EGNOS, etc. AUTO is *2.
        // However, Minimax starts with the * field as well as an AUTO field.
        // *AUTO *6 *8
        if (fieldData.Equals("AUTO"))
        {
            _mode = SBAS.Auto;
        }
        else if (numberOfMatchingClusters == 1)
        {
            _mode = sbasClusters.First().SbasCode;
        }

        // If the only PRN code we get back is 0, then we are in SBAS off mode.
        if (fieldData.Equals("0"))
        {
            // We must have the full response before we can determine the SBAS is off.
            var isSbasOff = CurrentPrnCodes.All(s => s is "0");
            if (isSbasOff)
            {
                _mode = SBAS.None;
            }
        }
        
        return true;
    }

    private void UpdateCommandMode()
    {
        var command = new StringBuilder();
        command.Append($"${ID}");

        switch (_mode)
        {
            case SBAS.Auto:
                command.Append($",AUTO");
                break;
            case SBAS.WAAS:
            case SBAS.EGNOS:
            case SBAS.MSAS:
            case SBAS.GAGAN:
            case SBAS.SDCM:
            case SBAS.SouthPAN:
                // First throws if no cluster has this code, so every SBAS listed in these cases
                // needs an entry in SbasClusters.
                var prnCodes = SbasCluster.SbasClusters.First(cluster => cluster.SbasCode == _mode).PrnCodes;
                foreach (var t in prnCodes)
                {
                    command.Append($",{t}");
                }
                break;
            case SBAS.None:
                command.Append(",0");
                break;
            default:
                // Thrown for any SBAS value not handled in this switch, including values added to
                // the enum later.
                throw new ArgumentOutOfRangeException();
        }
        
        command.Append("\r\n");
        // After a mode is set, the expected reply becomes the fixed acknowledgement instead of a
        // parsed field list.
        FixedResponse = "$>\r\n";
        UpdateCommand(command.ToString());
    }
}
