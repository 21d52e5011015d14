using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Checks system environment for anti-cheat evasion indicators.
/// </summary>
public interface ISystemEnvironmentChecker
{
    /// <summary>
    /// Runs the environment check and returns a structured result.
    /// </summary>
    SystemEnvironment Check();
}
