// Strongly typed access to Properties/Resources.resx (placeholder icons and bitmaps, and the OAuth result pages).
namespace WelraVex.Properties
{
	using System.Globalization;
	using System.Resources;

	internal class Resources
	{
		private static ResourceManager resourceMan;

		internal Resources()
		{
		}

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("WelraVex.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static CultureInfo Culture { get; set; }

		internal static System.Drawing.Icon welravex => (System.Drawing.Icon)ResourceManager.GetObject("welravex", Culture);

		internal static System.Drawing.Icon ms_BatchCheckIn => (System.Drawing.Icon)ResourceManager.GetObject("ms_BatchCheckIn", Culture);

		internal static System.Drawing.Icon ms_BatchFile => (System.Drawing.Icon)ResourceManager.GetObject("ms_BatchFile", Culture);

		internal static System.Drawing.Icon ms_Branch => (System.Drawing.Icon)ResourceManager.GetObject("ms_Branch", Culture);

		internal static System.Drawing.Icon ms_CheckInItem => (System.Drawing.Icon)ResourceManager.GetObject("ms_CheckInItem", Culture);

		internal static System.Drawing.Icon ms_Compare => (System.Drawing.Icon)ResourceManager.GetObject("ms_Compare", Culture);

		internal static System.Drawing.Icon ms_DatabaseScan => (System.Drawing.Icon)ResourceManager.GetObject("ms_DatabaseScan", Culture);

		internal static System.Drawing.Icon ms_History => (System.Drawing.Icon)ResourceManager.GetObject("ms_History", Culture);

		internal static System.Drawing.Icon ms_InsertClause => (System.Drawing.Icon)ResourceManager.GetObject("ms_InsertClause", Culture);

		internal static System.Drawing.Icon ms_Lock => (System.Drawing.Icon)ResourceManager.GetObject("ms_Lock", Culture);

		internal static System.Drawing.Icon ms_OpenTopic => (System.Drawing.Icon)ResourceManager.GetObject("ms_OpenTopic", Culture);

		internal static System.Drawing.Icon ms_SourceControlManager => (System.Drawing.Icon)ResourceManager.GetObject("ms_SourceControlManager", Culture);

		internal static System.Drawing.Icon ms_StoredPackage => (System.Drawing.Icon)ResourceManager.GetObject("ms_StoredPackage", Culture);

		internal static System.Drawing.Icon ms_Undo => (System.Drawing.Icon)ResourceManager.GetObject("ms_Undo", Culture);

		internal static System.Drawing.Bitmap commit_entire => (System.Drawing.Bitmap)ResourceManager.GetObject("commit_entire", Culture);

		internal static System.Drawing.Bitmap commit_entire_annotated => (System.Drawing.Bitmap)ResourceManager.GetObject("commit_entire_annotated", Culture);

		internal static System.Drawing.Bitmap tour1 => (System.Drawing.Bitmap)ResourceManager.GetObject("tour1", Culture);

		internal static System.Drawing.Bitmap tour1_annotated => (System.Drawing.Bitmap)ResourceManager.GetObject("tour1_annotated", Culture);

		internal static System.Drawing.Bitmap dialog_watermark_success_50 => (System.Drawing.Bitmap)ResourceManager.GetObject("dialog_watermark_success_50", Culture);

		internal static System.Drawing.Bitmap dialog_watermark_warn_50 => (System.Drawing.Bitmap)ResourceManager.GetObject("dialog_watermark_warn_50", Culture);

		internal static System.Drawing.Bitmap dialog_watermark_error_50 => (System.Drawing.Bitmap)ResourceManager.GetObject("dialog_watermark_error_50", Culture);

		internal static System.Drawing.Bitmap dialog_watermark_info_50 => (System.Drawing.Bitmap)ResourceManager.GetObject("dialog_watermark_info_50", Culture);

		internal static System.Drawing.Bitmap dialog_watermark_blank_50 => (System.Drawing.Bitmap)ResourceManager.GetObject("dialog_watermark_blank_50", Culture);

		internal static string oauth_success => ResourceManager.GetString("oauth_success", Culture);

		internal static string oauth_failure => ResourceManager.GetString("oauth_failure", Culture);
	}
}
