namespace BrinoVia
{
    /// <summary>
    /// Support class to allow use of drop down list combo box
    /// </summary>
    public class SupportedDriver
    {
        public string name { get; set; }
        public BaseDownloader dloader { get; set; }

        public SupportedDriver (string name, BaseDownloader dloader)
        {
            this.name = name;
            this.dloader = dloader;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
