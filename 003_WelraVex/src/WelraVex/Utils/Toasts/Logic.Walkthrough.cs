namespace WelraVex.Utils.Toasts
{
	internal static partial class Logic
	{
		/// <summary>
		/// The walkthrough (welcome, pick a database, connect it, first commit) is finished once a first commit has been made.
		/// On the first commit itself it is not finished yet, so that commit gets the walkthrough's "You did it!" toast.
		/// </summary>
		private static bool GetHasFinishedWalkthrough(TriggerEventType triggerEvent, CommitSuccessContext context)
		{
			if (triggerEvent == TriggerEventType.CommitSuccess && context != null)
				return !context.IsFirstCommit;
			return Settings.CurrentSettings.LastCommit.HasValue;
		}
	}
}
