/*
 * Lists batch firmware outcomes; Queued is 0, so an unset value reads as Queued.
 */
namespace ZaltaTro.Core.Config;

public enum FirmwareBatchOutcome { Queued, Failed, Skipped }
