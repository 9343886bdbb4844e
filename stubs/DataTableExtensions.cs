// Stand-in for DataTableExtensions.AsDataView of System.Data.DataSetExtensions, which Mono's
// build of that assembly leaves unsupported (it throws PlatformNotSupportedException): a view of
// the whole table, as the framework's gives. In the global namespace, so it is found first.
using System.Data;

static class DataTableExtensions
{
    public static DataView AsDataView(this DataTable table)
    {
        return new DataView(table);
    }
}
