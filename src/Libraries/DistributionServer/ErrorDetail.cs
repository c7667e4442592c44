namespace DistributionServer
{
    /// <summary>Outcome of an OCR call.</summary>
    public class ErrorDetail
    {
        public bool bIsSuccess { get; set; }
        public string strErrorMessage { get; set; } = string.Empty;
    }
}
