namespace JalneTix.Shared.Models
{
    /// <summary>
    /// A printer offered by the proctor's PC, as sent in the server's Config message.
    /// </summary>
    public class PrinterInfo
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }
}
