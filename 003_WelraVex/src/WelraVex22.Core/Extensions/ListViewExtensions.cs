/*
 * Adds helpers to WinForms ListView controls. Clicking a column header updates or creates a
 * ListViewColumnSorter, re-sorts the items, then sets an up or down arrow on that header through
 * raw messages to the native header control. Other helpers scale column widths, turn on the
 * protected double-buffering property, and place a status watermark in the lower-right of the
 * list. The watermark path picks a resource bitmap, fits it to the full client width and half the
 * client height with padding, and hands it to LV_BKGND, which sends it as a native background
 * image.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WelraVex.Properties;

namespace WelraVex.Extensions
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class ListViewExtensions
    {
        // ref http://stackoverflow.com/questions/5037717/add-a-remove-a-sort-glyph-in-listviewitem-at-header
        public const int LVM_FIRST = 0x1000;          // List messages
        /// <summary>
        /// The header returned by LVM_GETHEADER is a separate native window, so the HDM_ messages
        /// below are sent to its handle, not to the list view's.
        /// </summary>
        public const int LVM_GETHEADER = LVM_FIRST + 31;
        public const int HDM_FIRST = 0x1200;            // Header messages
        public const int HDM_GETITEM = HDM_FIRST + 11;  // Unicode message
        public const int HDM_SETITEM = HDM_FIRST + 12;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, ref HDITEM lParam);

        /// <summary>
        /// The field order must match the native header item layout, because the marshaler copies
        /// fields in declaration order. Keep every field, even those unused here.
        /// </summary>
        public struct HDITEM
        {
            /// <summary>
            /// Only the Format bit is set, so HDM_GETITEM fills just fmt and HDM_SETITEM changes
            /// just fmt.
            /// </summary>
            public Mask mask;
            public int cxy;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public Format fmt;
            public IntPtr lParam;
            public int iImage;
            public int iOrder;
            public uint type;
            public IntPtr pvFilter;
            public uint state;

            [Flags]
            public enum Mask
            {
                Format = 0x4
                // there are a lot more of these
            };

            [Flags]
            public enum Format
            {
                SortDown = 0x200,
                SortUp = 0x400
                // there are a lot more of these
            };
        }

        /// <summary>
        /// Visits every column, not only columnIndex, so an arrow left on another column is
        /// cleared. Example with three columns, columnIndex 1 and Ascending: column 1 gets SortUp
        /// with SortDown cleared, and columns 0 and 2 get both bits cleared.
        /// </summary>
        public static void SetSortIcon(this ListView listViewControl, int columnIndex, SortOrder order)
        {
            IntPtr columnHeader = SendMessage(listViewControl.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);

            for (int columnNumber = 0; columnNumber <= listViewControl.Columns.Count - 1; columnNumber++)
            {
                var columnPtr = new IntPtr(columnNumber);
                var item = new HDITEM
                {
                    mask = HDITEM.Mask.Format
                };

                // The current fmt is read first so that only the sort bits change and the other
                // format bits are written back unchanged. A zero result means failure, and
                // Win32Exception reads the last error that SetLastError=true preserves.
                if (SendMessage(columnHeader, HDM_GETITEM, columnPtr, ref item) == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // SortOrder.None, or any column other than columnIndex, takes the else branch and
                // loses both arrows.
                if (order != SortOrder.None && columnNumber == columnIndex)
                {
                    switch (order)
                    {
                        case SortOrder.Ascending:
                            // The opposite bit is cleared first so a header never carries both
                            // arrows.
                            item.fmt &= ~HDITEM.Format.SortDown;
                            item.fmt |= HDITEM.Format.SortUp;
                            break;
                        case SortOrder.Descending:
                            item.fmt &= ~HDITEM.Format.SortUp;
                            item.fmt |= HDITEM.Format.SortDown;
                            break;
                    }
                }
                else
                {
                    item.fmt &= ~(HDITEM.Format.SortDown | HDITEM.Format.SortUp);
                }

                if (SendMessage(columnHeader, HDM_SETITEM, columnPtr, ref item) == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
            }
        }

        /// <summary>
        /// Has the ColumnClick event signature. Example: on the first click on column 2, a new
        /// sorter starts with column 0 and order None. Since 2 differs from 0, it switches to
        /// column 2 Ascending. A second click gives Descending, and a third gives Ascending again.
        /// A first click on column 0 matches the default column, and None is not Ascending, so the
        /// order becomes Ascending.
        /// </summary>
        public static void ColumnClick(object sender, ColumnClickEventArgs e)
        {
            var myListView = (ListView)sender;

            ListViewColumnSorter columnSorter;

            // Determine if the list view already has a sorter.
            if (myListView.ListViewItemSorter == null)
            {
                columnSorter = new ListViewColumnSorter();
                myListView.ListViewItemSorter = columnSorter;
            }
            else
            {
                // The cast throws if a different IComparer was installed as the item sorter.
                columnSorter = (ListViewColumnSorter)myListView.ListViewItemSorter;
            }

            // Determine if the new column is the same as the old column.  If it is,
            // then reverse the sort order of the column. If it's different columns,
            // then sort on the new column.
            if (e.Column == columnSorter.SortColumn)
            {
                // Reverse the current sort direction.
                if (columnSorter.Order == SortOrder.Ascending)
                {
                    columnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    columnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // configure sort column according to passed column
                columnSorter.SortColumn = e.Column;
                columnSorter.Order = SortOrder.Ascending;
            }

            // after column sorter configured, refresh the display
            myListView.Sort();
            // Runs after Sort so the arrow shows the sorter's updated column and order.
            myListView.SetSortIcon(columnSorter.SortColumn, columnSorter.Order);
        }

        public static void ScaleColumns(this ListView listview, SizeF factor)
        {
            foreach (ColumnHeader column in listview.Columns)
            {
                // Only factor.Width is used, and the result is rounded rather than truncated.
                // Example: width 100 with factor 1.25 gives 125.
                column.Width = (int)Math.Round(column.Width * factor.Width);
            }
        }

        // https://stackoverflow.com/questions/238191/how-to-eliminate-flicker-with-listview-in-c-sharp
        public static void DoubleBuffered(this Control control, bool enable)
        {
            try
            {
                // DoubleBuffered is a protected property of Control, so it can only be reached by
                // reflection with NonPublic. GetType returns the runtime type, so derived controls
                // work too.
                PropertyInfo doubleBufferPropertyInfo = control.GetType().GetProperty(
                        "DoubleBuffered",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                // Any failure, including a property lookup that returns null, is caught below and
                // leaves the control unchanged.
                doubleBufferPropertyInfo.SetValue(control, enable, null);
            }
            catch (Exception)
            {
            }
        }

        public static void SetBackgroundImage(this ListView listView,BackgroundImageType imageType)
        {
            Bitmap tmp;
            switch (imageType)
            {
                case BackgroundImageType.Success:
                    tmp = Resources.dialog_watermark_success_50;
                    break;

                case BackgroundImageType.Warning:
                    tmp = Resources.dialog_watermark_warn_50;
                    break;

                case BackgroundImageType.Error:
                    tmp = Resources.dialog_watermark_error_50;
                    break;

                case BackgroundImageType.Info:
                    tmp = Resources.dialog_watermark_info_50;
                    break;

                // BackgroundImageType.None and any unlisted value fall back to the blank
                // watermark.
                default:
                    tmp = Resources.dialog_watermark_blank_50;
                    break;
            }

            // The image is fitted into the full client width and half the client height, with 10
            // px of padding on the right and 15 px at the bottom. Disposing tmp2 after the call is
            // possible because SetLVBackground passes a GDI bitmap created by GetHbitmap, not tmp2
            // itself.
            using (Bitmap tmp2 = ScaleImage(tmp, listView.ClientRectangle.Width, listView.ClientRectangle.Height/2,listView.BackColor,10,15))
            {
                LV_BKGND.SetLVBackground(listView, tmp2);
            }
        }

        internal static Bitmap ScaleImage(Image image, int maxWidth, int maxHeight, Color bgColor, int rightOffset = 0, int bottomOffset = 0)
        {
            // Taking the smaller ratio keeps the aspect ratio within both limits. Example: a
            // 200x100 image with limits 300x60 gives ratios 1.5 and 0.6, so 0.6 is used, the image
            // becomes 120x60, and the canvas is 130x75 with offsets 10 and 15. If both ratios
            // exceed 1, the image is enlarged.
            double ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);
            int width = (int)(image.Width * ratio);
            int height = (int)(image.Height * ratio);

            var scaled = new Bitmap(width + rightOffset, height + bottomOffset);
            using (Graphics graphics = Graphics.FromImage(scaled))
            {
                // Filling with bgColor makes the padding match the list background. The image is
                // drawn at the origin, so the padding ends up on the right and bottom edges.
                graphics.Clear(bgColor);
                graphics.DrawImage(image, 0, 0, width, height);
            }

            return scaled;
        }

        public enum BackgroundImageType
        {
            Success,
            Warning,
            Error,
            Info,
            None
        }
    }

    /// <summary>
    /// Compares two ListViewItems on the subitem at SortColumn, then negates the result for
    /// Descending.
    /// </summary>
    internal class ListViewColumnSorter : IComparer
    {
        private int sortColumn;
        private SortOrder sortOrder;
        private Comparer listViewItemComparer;

        public int SortColumn
        {
            get
            {
                return sortColumn;
            }
            set
            {
                sortColumn = value;
            }
        }

        public SortOrder Order
        {
            get
            {
                return sortOrder;
            }
            set
            {
                sortOrder = value;
            }
        }

        /// <summary>
        /// Because the order starts as None, Compare reports every pair as equal until an order is
        /// set.
        /// </summary>
        public ListViewColumnSorter()
        {
            // Initialize field by default column 0.
            sortColumn = 0;

            // Initialize the order of sorting.
            sortOrder = SortOrder.None;

            // Initialize comparer based on current culture.
            listViewItemComparer = new Comparer(System.Globalization.CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Tags are compared when both are set, so typed values sort by value rather than by text.
        /// Example: text "10" sorts before "9", but int tags 10 and 9 put 9 first. Otherwise the
        /// culture-aware comparer compares the subitem texts.
        /// </summary>
        public int Compare(object x, object y)
        {
            try
            {
                var listViewItemX = (ListViewItem)x;
                var listViewItemY = (ListViewItem)y;

                int compareResult = 0;

                // If only one of the two subitems has a Tag, both are compared by text.
                if (listViewItemX.SubItems[sortColumn].Tag != null && listViewItemY.SubItems[sortColumn].Tag != null)
                {
                    // Compare the tags when both are set.
                    compareResult = listViewItemComparer.Compare(listViewItemX.SubItems[sortColumn].Tag,
                        listViewItemY.SubItems[sortColumn].Tag);
                }
                else
                {
                    // Compare the two items.
                    compareResult = listViewItemComparer.Compare(listViewItemX.SubItems[sortColumn].Text,
                        listViewItemY.SubItems[sortColumn].Text);
                }
             
                // Calculate correct return value
                if (sortOrder == SortOrder.Ascending)
                {
                    return compareResult;
                }

                if (sortOrder == SortOrder.Descending)
                {
                    return -compareResult;
                }

                // SortOrder.None makes every pair compare equal.
                return 0;
            }
            catch
            {
                // Any exception, such as a row with fewer subitems than sortColumn or tags of
                // types that cannot be compared, makes the pair compare equal.
                return 0;
            }
        }
    }

    internal static class LV_BKGND
    {
        private const int LVM_FIRST = 0x1000;       // ListView messages
        private const int LVM_SETBKIMAGE = LVM_FIRST + 68;

        private const int LVBKIF_TYPE_WATERMARK = 0x10000000;       // ListView watermark type bkgnd image
        private const int LVBKIF_FLAG_ALPHABLEND = 0x20000000;       // The image already has alpha. Don't mess with it.

        // Struct for the above call
        [StructLayout(LayoutKind.Sequential)]
        public class LVBKIMAGE
        {
            /// <summary>
            /// Declared as a class with sequential layout, so the marshaler passes a pointer to
            /// these fields in this order. They must stay in this order.
            /// </summary>
            public int ulFlags;
            public IntPtr hbm;
            public string pszImage;
            public int cchImageMax;
            public int xOffsetPercent;
            public int yOffsetPercent;
        }

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hwnd, uint msg, uint wParam, LVBKIMAGE lParam);

        public static void SetLVBackground(ListView lv, Bitmap bmp)
        {
            // Null or disposed inputs return silently and leave the current background unchanged.
            if (lv == null || bmp == null || lv.IsDisposed)
            {
                return;
            }

            LVBKIMAGE lvbk;
            // An empty path with zero length means the bitmap handle is the image source. Offsets
            // of 100 percent on both axes pin the watermark to the bottom-right corner.
            lvbk = new LVBKIMAGE
            {
                pszImage = "",
                cchImageMax = 0,
                hbm = bmp.GetHbitmap(),
                ulFlags = LVBKIF_TYPE_WATERMARK,    //  Bitmap | Watermark
                xOffsetPercent = 100,               //  100% to the right
                yOffsetPercent = 100                //  100% above, gravity south east
            };

            // The message's return value is not checked.
            SendMessage(lv.Handle, (uint)LVM_SETBKIMAGE, 0, lvbk);
        }
    }
}
