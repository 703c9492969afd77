/*
 * Turns a version-controlled file into a row for a commit list view. The constructor derives the
 * operation from where the file exists and captures its display name and object type.
 * ToListViewItem then builds a three-column row, coloured and pre-checked by that operation, with
 * the original file kept as the row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    class ChangeListViewItem
    {
        private readonly VCSFile _file;

        public string Object { get; set; }
        public Framework.ObjectContextMenuGroup Type { get; set; }

        public CommitOperation_Type Operation { get; set; }

        private readonly Dictionary<CommitOperation_Type, Color> colors = new Dictionary<CommitOperation_Type, Color>
        {
            { CommitOperation_Type.Add, Color.Purple.ApplyTheme() },
            { CommitOperation_Type.Modify, Color.Blue.ApplyTheme() },
            { CommitOperation_Type.Delete, Color.Red.ApplyTheme() },
            { CommitOperation_Type.Rename, Color.DarkCyan.ApplyTheme() }
        };
        public ChangeListViewItem(VCSFile file)
        {
            // A file in both repo and database gives Modify, and repo only gives Delete. A file
            // not in the repo gives Add whatever IsInDB says. Rename is never chosen here.
            Operation  = file.IsInRepo ? file.IsInDB ? CommitOperation_Type.Modify : CommitOperation_Type.Delete : CommitOperation_Type.Add;
            Object = file.Data.DisplayName;
            Type = file.Data.DataObjectType;
            _file = file;
        }

        public ListViewItem ToListViewItem()
        {
            return new ListViewItem(new string[] { Object, Type.ToString(), Operation.ToString() })
            {
                // Delete rows always start unchecked. Every other row starts checked unless the
                // StartCommitWithObjectsUnchecked setting is on.
                ForeColor = colors[Operation],
                Checked = !(Settings.CurrentSettings.StartCommitWithObjectsUnchecked || Operation == CommitOperation_Type.Delete),
                Tag = _file
            };
        }
    }
}
