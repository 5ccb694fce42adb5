using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>Generic key/value command parameters.</summary>
public record M2MParams(Dictionary<string, object?> Values);
