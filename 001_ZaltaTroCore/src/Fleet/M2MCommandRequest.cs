using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>M2M command request body. <see cref="CmdType"/> defaults to 1.</summary>
public record M2MCommandRequest(string Command, int CmdType = 1, IReadOnlyList<string>? Commands = null);

/// <summary>Result shape for an M2M command: raw output plus the individual results.</summary>
public record M2MExecutionResult(string Output, IReadOnlyList<string> Results);
