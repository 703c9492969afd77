/*
 * Record for one history row: revision id, formatted date, author, message.
 */
#nullable enable

using WelraVex.Extensions;
using WelraVex.VCS;

namespace WelraVex.Forms;

internal partial class HistoryFormModel
{
	public record LogEntry(string Id, string Date, string Author, string Message);
}
