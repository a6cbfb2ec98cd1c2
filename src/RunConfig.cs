namespace DW2WIN
{
    /// <summary>Where the DocuWare login comes from (registry, test, commandline) and the options that go with it.</summary>
    public class RunConfig
    {
        public string mode = "registry";
        public string customer = "";
        public string password = "";
        public bool nopause;
    }

    /// <summary>The options of the init command.</summary>
    public class InitArgs
    {
        public string Group { get; set; } = "";
        public string Archive { get; set; } = "";
        public bool Force { get; set; }
    }
}
