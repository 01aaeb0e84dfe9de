namespace CommonLibrary
{
    /// <summary>
    /// A communication port offered for the instrument: its name and the text shown for it.
    /// </summary>
    public class Port
    {
        public string PortName { get; set; }
        public string PortDescription { get; set; }
    }
}
