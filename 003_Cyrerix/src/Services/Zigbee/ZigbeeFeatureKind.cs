/*
 * Enumerates fifteen Zigbee device feature kinds, from OnOff through Button.
 */
using EmberZNet;

namespace Cyrerix.Services.Zigbee;

public enum ZigbeeFeatureKind
{
	OnOff,
	Light,
	Lock,
	Cover,
	Thermostat,
	Fan,
	Siren,
	IasZone,
	Temperature,
	Humidity,
	Pressure,
	Illuminance,
	Occupancy,
	Power,
	Button
}
