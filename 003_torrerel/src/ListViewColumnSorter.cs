// The ListView sorter both parts keep (003 as LvYeCommon, 001 as LorleRiaCommon): orders items by one column's text.
using System.Collections;
using System.Windows.Forms;

namespace LvYeCommon
{
    public class ListViewColumnSorter : IComparer
    {
        public int SortColumn;
        public SortOrder Order = SortOrder.None;

        public int Compare(object x, object y)
        {
            int result = string.Compare(((ListViewItem)x).SubItems[SortColumn].Text, ((ListViewItem)y).SubItems[SortColumn].Text);
            return Order == SortOrder.Ascending ? result : Order == SortOrder.Descending ? -result : 0;
        }
    }
}
