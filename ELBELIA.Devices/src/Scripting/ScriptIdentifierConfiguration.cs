namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// An identifier configuration wrapper for the UI scripting layer. These objects are bound to the XAML and addition 
    /// of a new property requires a different conversion process.
    /// </summary>
    public class ScriptIdentifierConfiguration
    {
        private readonly IdentifierConfiguration _configuration;

        public ScriptIdentifierConfiguration(IdentifierConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string id_name => _configuration.Id2Name;
        public string id2_name => _configuration.Id2Name;
        public string id1_display_name => _configuration.Id1DisplayName;
        public string id1_name => _configuration.Id1Name;
        public string id2_display_name => _configuration.Id2DisplayName;
        public string id3_display_name => _configuration.Id3DisplayName;
        public string id3_name => _configuration.Id3Name;
    }
}
