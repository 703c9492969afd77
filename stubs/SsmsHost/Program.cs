// Stand-in SSMS host: starts the window with the Object Explorer of ObjectExplorer.txt (or the file given) and loads WelraVex.
//   mono SsmsHost.exe [file]                 the window
//   mono SsmsHost.exe --print-menus [file]   loads the add-in, prints each node's WelraVex menu items, closes the add-in
//                                            (dialogs the add-in opens meanwhile are reported and closed)
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SsmsHost
{
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			var print = args.Contains("--print-menus");
			var file = args.FirstOrDefault(a => !a.StartsWith("--"))
				?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObjectExplorer.txt");
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			var form = new HostForm(ObjectExplorerFile.Load(file));
			if (!print)
			{
				Application.Run(form);
				return 0;
			}

			// Nobody is there to answer the add-in's dialogs: report and close them.
			var closer = new Timer { Interval = 500 };
			closer.Tick += (s, e) =>
			{
				foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
				{
					Console.WriteLine($"(closed the add-in's dialog \"{dialog.Text}\")");
					dialog.Close();
				}
			};
			closer.Start();
			form.Shown += async (s, e) =>
			{
				try
				{
					await form.AddInLoad;
					foreach (var node in form.AllNodes)
					{
						Console.WriteLine($"{node.Name}  [{node.NavigationContext ?? "-"}]");
						foreach (var line in form.DescribeMenu(node))
							Console.WriteLine("    " + line);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
				}
				form.Close();
			};
			Application.Run(form);
			return 0;
		}
	}
}
