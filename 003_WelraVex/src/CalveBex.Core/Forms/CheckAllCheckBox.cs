/*
 * Replaces the checkbox's click behaviour with a fixed cycle: Unchecked, then Indeterminate (only
 * when ThreeState is on), then Checked, then back to Unchecked.
 */
using System;
using System.Windows.Forms;

namespace WelraVex.Forms
{
	class CheckAllCheckBox : CheckBox 
	{
		protected override void OnClick(EventArgs e)
		{
			switch(this.CheckState) 
			{
				case (CheckState.Indeterminate):
					this.CheckState = CheckState.Checked;
					break;

				case (CheckState.Checked):
					this.CheckState = CheckState.Unchecked;
					break;
				case (CheckState.Unchecked):
					// With ThreeState off, clicks just alternate between Checked and Unchecked.
					this.CheckState = this.ThreeState ? 
						CheckState.Indeterminate : CheckState.Checked;
					break;
				default:
					throw new ApplicationException("Unexpected CheckState: " + CheckState.ToString());
			}
		}
	}
}
