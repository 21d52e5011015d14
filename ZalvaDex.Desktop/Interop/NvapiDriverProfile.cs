using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Read-only NvAPI driver-settings (DRS) access: the profile the driver applies to an executable,
/// or the base profile when no profile names it, and the DWORD values of the requested settings
/// there. NvAPI exports only nvapi_QueryInterface; every other call is fetched by its function id.
/// Nothing is ever written back to the driver.
/// </summary>
[SupportedOSPlatform("windows")]
public static class NvapiDriverProfile
{
    public enum ReadOutcome
    {
        Ok,
        /// <summary>nvapi64.dll or its entry point is missing (no NVIDIA driver installed).</summary>
        LibraryUnavailable,
        NoNvidiaGpu,
        InitFailed,
        /// <summary>The DRS session could not be created or its settings loaded.</summary>
        SessionFailed,
        /// <summary>The executable name matches more than one application entry.</summary>
        ProfileAmbiguous,
        /// <summary>Neither an application profile nor the base profile could be read.</summary>
        ProfileNotFound,
    }

    /// <summary>
    /// One setting as the profile serves it; values inherited from the global or base profile
    /// count as served.
    /// </summary>
    public readonly record struct SettingRead(
        uint SettingId, uint CurrentValue, uint PredefinedValue, bool IsCurrentPredefined, bool PredefinedValid);

    public sealed class ReadResult
    {
        public ReadOutcome Outcome { get; set; }
        /// <summary>NvAPI status of the call that failed; null on Ok.</summary>
        public int? NativeStatus { get; set; }
        /// <summary>The failed call and NvAPI's text for its status, or the load error.</summary>
        public string? NativeMessage { get; set; }
        /// <summary>e.g. "551.23"; null when it could not be read.</summary>
        public string? DriverVersion { get; set; }
        public string? ProfileName { get; set; }
        public bool FromBaseProfile { get; set; }
        /// <summary>Number of settings stored in the profile itself.</summary>
        public int SettingsInProfile { get; set; }
        /// <summary>The requested settings the profile serves as DWORDs, in request order.</summary>
        public List<SettingRead> Settings { get; } = new();
    }

    // Function ids, from NVIDIA's nvapi_interface.h.
    private const uint Id_Initialize = 0x0150E828;
    private const uint Id_Unload = 0xD22BDD7E;
    private const uint Id_GetErrorMessage = 0x6C2D048C;
    private const uint Id_SYS_GetDriverAndBranchVersion = 0x2926AAAD;
    private const uint Id_DRS_CreateSession = 0x0694D52E;
    private const uint Id_DRS_DestroySession = 0xDAD9CFF8;
    private const uint Id_DRS_LoadSettings = 0x375DBD6B;
    private const uint Id_DRS_FindApplicationByName = 0xEEE566B2;
    private const uint Id_DRS_GetBaseProfile = 0xDA8466A0;
    private const uint Id_DRS_GetProfileInfo = 0x61CD6FD6;
    private const uint Id_DRS_GetSetting = 0x73BF8338;

    private const int NVAPI_OK = 0;
    private const int NVAPI_NVIDIA_DEVICE_NOT_FOUND = -6;
    private const int NVAPI_EXECUTABLE_NOT_FOUND = -166;
    private const int NVAPI_EXECUTABLE_PATH_IS_AMBIGUOUS = -182;
    private const uint NVDRS_DWORD_TYPE = 0;

    public static unsafe ReadResult Read(string executable, uint[] settingIds)
    {
        var result = new ReadResult();
        InitializeFn initialize;
        try
        {
            initialize = Get<InitializeFn>(Id_Initialize);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            result.Outcome = ReadOutcome.LibraryUnavailable;
            result.NativeMessage = ex.Message;
            return result;
        }

        var status = initialize();
        if (status != NVAPI_OK)
            return Fail(result, status == NVAPI_NVIDIA_DEVICE_NOT_FOUND ? ReadOutcome.NoNvidiaGpu : ReadOutcome.InitFailed,
                "NvAPI_Initialize", status);
        try
        {
            var branch = new byte[64];
            if (Get<GetDriverAndBranchVersionFn>(Id_SYS_GetDriverAndBranchVersion)(out var version, branch) == NVAPI_OK)
                result.DriverVersion = $"{version / 100}.{version % 100:D2}";

            status = Get<CreateSessionFn>(Id_DRS_CreateSession)(out var session);
            if (status != NVAPI_OK)
                return Fail(result, ReadOutcome.SessionFailed, "NvAPI_DRS_CreateSession", status);
            try
            {
                status = Get<SessionFn>(Id_DRS_LoadSettings)(session);
                if (status != NVAPI_OK)
                    return Fail(result, ReadOutcome.SessionFailed, "NvAPI_DRS_LoadSettings", status);

                var app = new NVDRS_APPLICATION_V4 { version = Version<NVDRS_APPLICATION_V4>(4) };
                // The name buffer is an NvAPI_UnicodeString: 2048 wide characters.
                status = Get<FindApplicationByNameFn>(Id_DRS_FindApplicationByName)(
                    session, new StringBuilder(executable, 2048), out var profile, ref app);
                if (status == NVAPI_EXECUTABLE_PATH_IS_AMBIGUOUS)
                    return Fail(result, ReadOutcome.ProfileAmbiguous, "NvAPI_DRS_FindApplicationByName", status);
                if (status == NVAPI_EXECUTABLE_NOT_FOUND)
                {
                    // No profile names the executable: the base profile's settings apply to it.
                    status = Get<GetBaseProfileFn>(Id_DRS_GetBaseProfile)(session, out profile);
                    if (status != NVAPI_OK)
                        return Fail(result, ReadOutcome.ProfileNotFound, "NvAPI_DRS_GetBaseProfile", status);
                    result.FromBaseProfile = true;
                }
                else if (status != NVAPI_OK)
                {
                    return Fail(result, ReadOutcome.ProfileNotFound, "NvAPI_DRS_FindApplicationByName", status);
                }

                var info = new NVDRS_PROFILE { version = Version<NVDRS_PROFILE>(1) };
                status = Get<GetProfileInfoFn>(Id_DRS_GetProfileInfo)(session, profile, ref info);
                if (status != NVAPI_OK)
                    return Fail(result, ReadOutcome.ProfileNotFound, "NvAPI_DRS_GetProfileInfo", status);
                result.ProfileName = new string(info.profileName);
                result.SettingsInProfile = (int)info.numOfSettings;

                var getSetting = Get<GetSettingFn>(Id_DRS_GetSetting);
                foreach (var id in settingIds)
                {
                    var s = new NVDRS_SETTING { version = Version<NVDRS_SETTING>(1) };
                    // NVAPI_SETTING_NOT_FOUND (or any failure) leaves the setting out.
                    if (getSetting(session, profile, id, ref s) != NVAPI_OK || s.settingType != NVDRS_DWORD_TYPE)
                        continue;
                    result.Settings.Add(new SettingRead(id, s.u32CurrentValue, s.u32PredefinedValue,
                        s.isCurrentPredefined != 0, s.isPredefinedValid != 0));
                }

                result.Outcome = ReadOutcome.Ok;
                return result;
            }
            finally
            {
                Get<SessionFn>(Id_DRS_DestroySession)(session);
            }
        }
        finally
        {
            Get<UnloadFn>(Id_Unload)();
        }
    }

    private static ReadResult Fail(ReadResult result, ReadOutcome outcome, string call, int status)
    {
        result.Outcome = outcome;
        result.NativeStatus = status;
        var text = new byte[64];
        result.NativeMessage = Get<GetErrorMessageFn>(Id_GetErrorMessage)(status, text) == NVAPI_OK
            ? $"{call}: {Encoding.ASCII.GetString(text).TrimEnd('\0')}"
            : $"{call}: status {status}";
        return result;
    }

    /// <summary>NvAPI struct version: the struct size in the low 16 bits, the version above.</summary>
    private static unsafe uint Version<T>(uint ver) where T : unmanaged => (uint)sizeof(T) | (ver << 16);

    private static T Get<T>(uint id) where T : Delegate
    {
        var fn = nvapi_QueryInterface(id);
        if (fn == nint.Zero)
            throw new EntryPointNotFoundException($"nvapi_QueryInterface(0x{id:X8}) returned null");
        return Marshal.GetDelegateForFunctionPointer<T>(fn);
    }

    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint nvapi_QueryInterface(uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitializeFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int UnloadFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetErrorMessageFn(int status, [Out] byte[] szDesc);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetDriverAndBranchVersionFn(out uint driverVersion, [Out] byte[] szBuildBranch);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateSessionFn(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionFn(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FindApplicationByNameFn(nint session, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder appName, out nint profile, ref NVDRS_APPLICATION_V4 application);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetBaseProfileFn(nint session, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetProfileInfoFn(nint session, nint profile, ref NVDRS_PROFILE info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSettingFn(nint session, nint profile, uint settingId, ref NVDRS_SETTING setting);

    // Layouts as in nvapi.h; NvAPI_UnicodeString is 2048 UTF-16 units, the value unions 4100 bytes.

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct NVDRS_APPLICATION_V4
    {
        public uint version;
        public uint isPredefined;
        public fixed char appName[2048];
        public fixed char userFriendlyName[2048];
        public fixed char launcher[2048];
        public fixed char fileInFolder[2048];
        public uint flags; // isMetro:1, isCommandLine:1, reserved:30
        public fixed char commandLine[2048];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct NVDRS_PROFILE
    {
        public uint version;
        public fixed char profileName[2048];
        public uint gpuSupport;
        public uint isPredefined;
        public uint numOfApps;
        public uint numOfSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct NVDRS_SETTING
    {
        public uint version;
        public fixed char settingName[2048];
        public uint settingId;
        public uint settingType;
        public uint settingLocation;
        public uint isCurrentPredefined;
        public uint isPredefinedValid;
        public uint u32PredefinedValue;
        private fixed byte predefinedRest[4096];
        public uint u32CurrentValue;
        private fixed byte currentRest[4096];
    }
}
