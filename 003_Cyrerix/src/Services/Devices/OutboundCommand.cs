using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

// A command ready to leave the process: the resolved output and the address are known, which is what a
// transport needs. The correlation id travels on its own so the payload can be built where it is sent.
public sealed record OutboundCommand(
    Guid CorrelationId,
    // The id of the stored `DeviceCommand` row, carried by value.
    int CommandId,
    SensorCache.Entry Sensor,
    ResolvedOutput Output,
    string Command,
    CommandArgs Args,
    DateTime ExpiresAt,
    // The device's own address when it sits below the sensor; otherwise null.
    string? DeviceAddress = null,
    // Which of several outputs of the same command is meant, when a device has more than one.
    string? Feature = null,
    // The coordinator a command addressed to a child is delivered through; otherwise null.
    int? CoordinatorId = null,
    // The protocol the command is sent over.
    DeviceProtocol Protocol = DeviceProtocol.Mqtt);
