// The ListView column sorter that 001 (MouseBle) and 003 (MouseTest) keep as a field; both reach it
// through the namespace LvYeCommon.
namespace LvYeCommon
{
    public class ListViewColumnSorter
    {
    }
}
