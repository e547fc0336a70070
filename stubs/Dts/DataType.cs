// Stands in for SSIS (Microsoft.SqlServer.Dts.Runtime.Wrapper): only the data types the components use.
namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    public enum DataType
    {
        DT_BOOL,
        DT_R8,
        DT_IMAGE,
        DT_NTEXT
    }
}
