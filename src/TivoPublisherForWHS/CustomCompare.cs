/*
 * Orders ListView rows by the text in one column and reverses the result for descending order.
 * Texts that are all digits on both sides compare as numbers, so "5" sorts before "12". Otherwise
 * texts that both parse as dates compare as dates, and the rest compare as text ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TivoPublisherForWHS
{
    class CustomCompare : IComparer
    {
        CaseInsensitiveComparer ciComparer = new CaseInsensitiveComparer();
        /// <summary>
        /// Matches only texts made entirely of one or more digits, so an empty text or one with a
        /// sign, point or space fails and falls through to the date or text comparison.
        /// </summary>
        Regex regex = new Regex(@"^\d+$");
        private int col;
        private SortOrder order;
        public SortOrder Order
        {
            get { return order; }
            set { order = value; }
        }

        /// <summary>
        /// Defaults to the first column, ascending.
        /// </summary>
        public CustomCompare()
        {
            col = 0;
            order = SortOrder.Ascending;
        }
        public CustomCompare(int column, SortOrder order)
        {
            col = column;
            this.order = order;
        }

        public int Compare(object x, object y)
        {
            int returnVal = -1;
            // Both arguments must be ListViewItems with a sub-item at col; otherwise the cast or
            // index throws.
            string strX = ((ListViewItem)x).SubItems[col].Text;
            string strY = ((ListViewItem)y).SubItems[col].Text;

            // Determine whether the type being compared is a date type.
            DateTime dateX;

            // Determine whether the type being compared is a numeric type.
            if (regex.Match(strX).Success && regex.Match(strY).Success)
            {
                // Compared as decimals, which hold far longer digit strings than Int32.
                returnVal = Convert.ToDecimal(strX).CompareTo(Convert.ToDecimal(strY));
            }
            else if (DateTime.TryParse(strX, out dateX) && DateTime.TryParse(strY, out dateX))
            {
                returnVal = DateTime.Compare(DateTime.Parse(strX), DateTime.Parse(strY));
            }
            else
            {
                
                returnVal = ciComparer.Compare(strX, strY);
            }

            // Negating flips the sign, so "5" against "12" gives -1 ascending and 1 descending.
            if (order == SortOrder.Descending)
                returnVal *= -1;
            return returnVal;
        }

    }
}
