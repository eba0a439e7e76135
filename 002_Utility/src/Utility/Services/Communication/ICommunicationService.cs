/*
 * Exposes one operation that triggers a notification from a request and returns
 * CommunicationService's nested TriggerResult.
 */
using Communications.Options;
using System.Threading.Tasks;

namespace Utility.Services.Communication
{
	public interface ICommunicationService
	{
		Task<CommunicationService.TriggerResult> TriggerNotification(NotificationRequest request);
	}
}
