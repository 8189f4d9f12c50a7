// The ListView column sorter that AIMOUSE (MouseBle) and torrerel (MouseTest) keep as a field; both reach it
// through the namespace LvYeCommon.
namespace LvYeCommon
{
    public class ListViewColumnSorter
    {
    }
}
