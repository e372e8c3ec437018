// Stand-in for SpringCard.LibCs.Logger: the syslog output the tray (007) opens, on a given port.
using System.Net.Sockets;

namespace SpringCard.LibCs
{
	public partial class Logger
	{
		/* As OpenSysLog(level, server), to the given UDP port. tcp: a TCP connection, which the callers do not ask for */
		public static void OpenSysLog(Level level, string server, int port, bool tcp)
		{
			lock (outputsLock)
			{
				syslogClient = new UdpClient();
				syslogClient.Connect(server, port);
				SyslogLogLevel = level;
			}
		}
	}
}
