/*
 * Four coordinator lifecycle states: stopped, starting, running and failed.
 */
namespace Cyrerix.Services.Zigbee;

public enum CoordinatorRunState
{
	Stopped,
	Starting,
	Running,
	Failed
}
