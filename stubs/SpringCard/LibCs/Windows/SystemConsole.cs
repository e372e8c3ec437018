// Stand-in for SpringCard.LibCs.Windows.SystemConsole: a Windows program without a console opens one (or attaches to
// its parent's) before it writes. Under Mono the program writes to the terminal it was started from: there is no
// console to open.
namespace SpringCard.LibCs.Windows
{
	public static partial class SystemConsole
	{
		public static void Show()
		{
		}
	}
}
