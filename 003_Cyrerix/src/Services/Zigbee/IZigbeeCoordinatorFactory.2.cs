/*
 * Builds a coordinator bound to one serial port and state file.
 */
using EmberZNet;

namespace Cyrerix.Services.Zigbee;

public interface IZigbeeCoordinatorFactory
{
	IZigbeeCoordinator Create(string serialPort, string stateFile);
}
