// Stand-in for the CLAP package (not served here): the failure of a parameter check.
// Own code written from the callers in ULayer and LayerInfo.
namespace CLAP.Validation
{
    /// <summary>
    /// A verb's parameter fails its check, e.g. a required parameter is missing.
    /// </summary>
    public class ValidationException : CommandLineParserException
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
