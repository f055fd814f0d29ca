// Stand-in for the host's add-in API (outside code that can't be had here): the host's logs and
// the wait-with-message-pumping used when the application exits.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ABB.Robotics.RobotStudio.Diagnostics
{
	public static class ApplicationLogger
	{
		public static void LogException(Exception ex, bool toOutput)
		{
			Trace.WriteLine("Exception: " + ex);
		}
	}
}

namespace ABB.Robotics.RobotStudio
{
	/// <summary>Logs what the user did.</summary>
	public static class UsageLogger
	{
		public static void Log(string text)
		{
			Trace.WriteLine(text);
		}
	}
}

namespace RobotStudio.API.Internal
{
	public static class TaskExtensions
	{
		/// <summary>Waits for the task while handling window messages; rethrows its failure.</summary>
		public static void PumpingWait(this Task task)
		{
			while (!task.IsCompleted)
			{
				Application.DoEvents();
				((IAsyncResult)task).AsyncWaitHandle.WaitOne(10);
			}
			task.GetAwaiter().GetResult();
		}
	}
}
