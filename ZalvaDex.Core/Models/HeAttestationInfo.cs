/*
 * Immutable record of keyboard identity, polling rate and model, all nullable.
 */
namespace ZalvaDex.Core.Models;

public record HeAttestationInfo(string? KeyboardVidPid, int? PollingHz, string? Model);
