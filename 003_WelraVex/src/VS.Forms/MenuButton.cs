using System.ComponentModel;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    /* This control extends Button by allowing a context menu to open on left click without the button being pressed*/
    public class MenuButton : Button
    {
        [DefaultValue(null)]
        public ContextMenuStrip Menu { get; set; }
        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            /* If they left click, show the menu */
            if (Menu != null && mevent.Button == MouseButtons.Left)
            {
                Menu.Show(this, mevent.Location);
            }
        }
    }
}
