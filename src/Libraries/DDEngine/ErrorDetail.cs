namespace DDEngine
{
    /// <summary>Outcome of a DataDiscovery scan.</summary>
    public class ErrorDetail
    {
        public bool bIsSuccess { get; set; }
        public string strErrorMessage { get; set; } = string.Empty;
    }
}
