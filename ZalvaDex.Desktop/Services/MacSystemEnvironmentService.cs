using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// macOS system environment checker using sysctl and System.Environment.
/// </summary>
public class MacSystemEnvironmentService : ISystemEnvironmentChecker
{
    public SystemEnvironment Check()
    {
        var env = new SystemEnvironment
        {
            SystemUptimeMs = Environment.TickCount64,
            OsVersion = Environment.OSVersion.ToString(),
            ProcessorCount = Environment.ProcessorCount
        };

        env.SystemManufacturer = "Apple Inc.";

        // hw.model (e.g. "MacBookPro18,1" or "VMware7,1")
        env.SystemModel = MacShell.Sysctl("hw.model");

        // hw.memsize is bytes
        if (long.TryParse(MacShell.Sysctl("hw.memsize"), out long memsize))
        {
            // Example: 17179869184 bytes gives 16384 MB. An unparsable or empty result leaves the
            // total unset.
            env.TotalMemoryMB = memsize / (1024 * 1024);
        }

        // VM detection: hypervisor presence flag, or a known VM vendor in the model string.
        var hypervisor = MacShell.Sysctl("kern.hv_vmm_present");
        // Only the exact text "1" counts; an empty result from a failed sysctl means no
        // hypervisor.
        env.HypervisorPresent = hypervisor == "1";

        string[] vmNames = ["VirtualBox", "VMware", "Parallels", "QEMU"];
        // SystemModel comes from a shell call that yields an empty string on failure, so this
        // never sees null.
        var modelLower = env.SystemModel.ToLowerInvariant();
        env.IsVirtualMachine = env.HypervisorPresent ||
                               vmNames.Any(v => modelLower.Contains(v.ToLowerInvariant()));

        env.DebuggerAttached = false;

        return env;
    }
}
