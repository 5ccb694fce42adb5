using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

// One ONU's operational record: its fields as received, keyed by name.
public sealed record OltOnu(IReadOnlyDictionary<string, string> Fields);

// The ONU list of one OLT device: the device id and address, its ONU rows and
// the reported total.
public sealed record OltOnuListResult(
    int DeviceId,
    string Ip,
    IReadOnlyList<OltOnu> Onus,
    int Total);
