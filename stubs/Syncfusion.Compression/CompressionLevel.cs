// Stand-in for the Syncfusion Compression library, which the registry here does not serve.
namespace Syncfusion.Compression
{
    public enum CompressionLevel
    {
        Best
    }
}
