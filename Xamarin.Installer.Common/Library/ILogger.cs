/*
 * A log writer registered with the central log. It receives every message at or above its
 * trigger level through Enqueue and writes it on its own worker thread, which ends once Quit is
 * set.
 */
using System.Threading;

namespace Xamarin.Installer.Common
{
	public interface ILogger
	{
		uint ID { get; set; }
		bool Quit { get; set; }
		Thread WorkerThread { get; }
		LogErrorLevel TriggerLevel { get; }
		void Enqueue (IErrorContext context);
	}
}
