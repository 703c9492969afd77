using System.Windows.Forms;

namespace WelraVex.Forms
{
	/// <summary>
	/// A panel whose BackColor may be semi-transparent (alpha below 255), used as a "loading" overlay over a grid.
	/// </summary>
	public class TransparentPanel : Panel
	{
		public TransparentPanel()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
		}
	}
}
