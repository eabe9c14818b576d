/*
 * Blocks outbound connections of selected Windows executables through the Windows Filtering
 * Platform. Apply first calls Clear, narrows the list to distinct .exe paths other than the
 * running process, opens one engine session and adds a BLOCK filter for each app on both the IPv4
 * and IPv6 connect-authorization layers. The session handle and the list of returned filter ids
 * are the shared state: Clear deletes every recorded id through that session and then closes it.
 * For example, three paths where one is a duplicate and one is not an .exe give one app and two
 * filters.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SelnoNor.App.Core.Vpn;

/// <summary>
/// Split-tunneling через WFP FWPM* API (fwpmu.dll): блокировка выбранных .exe на слоях
/// ALE_AUTH_CONNECT V4/V6 (BLOCK по условию ALE_APP_ID). <see cref="Clear"/> последовательно удаляет
/// добавленные фильтры и закрывает сессию движка.
/// </summary>
public sealed class WfpSplitTunnel : IDisposable
{
    /// <summary>
    /// True between a successful OpenEngine and the next Clear; with no qualifying apps Apply
    /// leaves it false.
    /// </summary>
    public bool IsActive => _engineHandle != IntPtr.Zero;

    public void Apply(IReadOnlyList<string> excludedPackages)
    {
        // Starts from a clean slate, so repeated Apply calls replace earlier filters instead of
        // adding to them.
        Clear();

        // The .exe check, the self check and the duplicate check ignore case; paths are compared
        // as strings without normalizing.
        var apps = excludedPackages
            .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Where(p => !IsSelf(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Nothing to block: no session is opened.
        if (apps.Count == 0) return;

        OpenEngine();
        try
        {
            foreach (var app in apps)
            {
                foreach (var layer in new[] { LayerAleAuthConnectV4, LayerAleAuthConnectV6 })
                {
                    // Each id is recorded right after its add succeeds, so a failure midway leaves
                    // exactly the filters that Clear must remove.
                    _filterIds.Add(AddBlockFilter(layer, app));
                }
            }
        }
        catch
        {
            // Removes the filters already added and closes the session before the exception
            // reaches the caller.
            Clear();
            throw;
        }
    }

    /// <summary>«Чистая доска»: удаляет все добавленные фильтры и закрывает сессию движка.</summary>
    public void Clear()
    {
        if (_engineHandle != IntPtr.Zero)
        {
            foreach (var filterId in _filterIds)
            {
                // Each delete is attempted on its own; an exception from one does not stop the
                // rest.
                try { FwpmFilterDeleteById0(_engineHandle, filterId); } catch { /* уже удалён/недоступен */ }
            }
            _filterIds.Clear();

            // Closed only after the deletes, which need the open handle.
            FwpmEngineClose0(_engineHandle);
            _engineHandle = IntPtr.Zero;
            return;
        }

        // Without a session no ids can be deleted, so the list is only emptied.
        _filterIds.Clear();
    }

    public void Dispose() => Clear();

    // ---------- File helpers ----------

    private string? _ownPath;

    private bool IsSelf(string exePath)
    {
        // Resolved lazily and cached; if ProcessPath is null the lookup repeats on later calls and
        // no path counts as self.
        _ownPath ??= Environment.ProcessPath;
        return !string.IsNullOrEmpty(_ownPath) && string.Equals(exePath, _ownPath, StringComparison.OrdinalIgnoreCase);
    }

    // ---------- WFP ----------

    private void OpenEngine()
    {
        // A null server name opens a session on the local machine, authenticated with the Windows
        // NT service.
        var rc = FwpmEngineOpen0(null, RpcCAuthnWinnt, IntPtr.Zero, IntPtr.Zero, out _engineHandle);
        if (rc != 0 || _engineHandle == IntPtr.Zero)
        {
            // Reset so IsActive stays false and Clear does not try to close a failed handle.
            _engineHandle = IntPtr.Zero;
            throw new InvalidOperationException($"FwpmEngineOpen0 завершился с ошибкой 0x{rc:X8}");
        }
    }

    private ulong AddBlockFilter(Guid layer, string exePath)
    {
        // The condition holds a pointer to the app-id blob, so both must outlive the add call.
        var appIdRc = FwpmGetAppIdFromFileName0(exePath, out var blobPtr);
        // Throws before any unmanaged memory is allocated, so nothing needs freeing on this path.
        if (appIdRc != 0)
        {
            throw new InvalidOperationException($"FwpmGetAppIdFromFileName0 завершился с ошибкой 0x{appIdRc:X8} (приложение {exePath})");
        }
        // Display name uses the file name only, for example SelnoNor split: app.exe.
        var namePtr = Marshal.StringToHGlobalUni("SelnoNor split: " + Path.GetFileName(exePath));

        // A single condition: ALE_APP_ID equal to the byte blob, passed as the blob's pointer in
        // the 64-bit value field.
        var conditionPtr = AllocStruct(new FwpmFilterCondition0
        {
            FieldKey = ConditionAleAppId,
            MatchType = FwpMatchEqual,
            ConditionValue = new FwpValue0 { Type = FwpByteBlob, Value = ToUlong(blobPtr) },
        });

        // Passed by pointer like the blob, so it is copied into unmanaged memory for the add call.
        var weightPtr = AllocStruct(BlockWeight);

        // Fields not set here, such as Flags, ProviderData, RawContext and FilterId, stay zero.
        var filter = new FwpmFilter0
        {
            FilterKey = Guid.NewGuid(),
            DisplayData = new FwpmDisplayData0 { Name = namePtr, Description = IntPtr.Zero },
            ProviderKey = IntPtr.Zero,
            LayerKey = layer,
            SubLayerKey = SubLayerUniversal,
            Weight = new FwpValue0 { Type = FwpUInt64, Value = ToUlong(weightPtr) },
            NumFilterConditions = 1,
            FilterCondition = conditionPtr,
            Action = new FwpmAction0 { Type = FwpActionBlock, FilterType = Guid.Empty },
        };

        try
        {
            // The returned id is what Clear later passes to FwpmFilterDeleteById0.
            var rc = FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, out var filterId);
            if (rc != 0)
            {
                throw new InvalidOperationException($"FwpmFilterAdd0 завершился с ошибкой 0x{rc:X8} (слой {layer}, приложение {exePath})");
            }
            return filterId;
        }
        finally
        {
            // All four buffers are freed after the call, whether the add succeeded or threw.
            Marshal.FreeHGlobal(namePtr);
            FwpmFreeMemory0(ref blobPtr);
            Marshal.FreeHGlobal(conditionPtr);
            Marshal.FreeHGlobal(weightPtr);
        }
    }

    /// <summary>
    /// Copies a struct into newly allocated unmanaged memory; the caller frees it with
    /// Marshal.FreeHGlobal.
    /// </summary>
    private static IntPtr AllocStruct<T>(T value) where T : struct
    {
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        Marshal.StructureToPtr(value, ptr, fDeleteOld: false);
        return ptr;
    }

    /// <summary>
    /// Reinterprets the pointer bits as the 64-bit union value; unchecked keeps a negative Int64
    /// from throwing on the cast.
    /// </summary>
    private static ulong ToUlong(IntPtr ptr) => unchecked((ulong)ptr.ToInt64());

    // ---------- P/Invoke ----------

    [DllImport("fwpmu.dll", EntryPoint = "FwpmEngineOpen0", SetLastError = true)]
    private static extern uint FwpmEngineOpen0(
        [MarshalAs(UnmanagedType.LPWStr)] string? serverName,
        uint authnService,
        IntPtr authIdentity,
        IntPtr session,
        out IntPtr engineHandle);

    [DllImport("fwpmu.dll", EntryPoint = "FwpmFilterAdd0", SetLastError = true)]
    private static extern uint FwpmFilterAdd0(
        IntPtr engineHandle,
        [In] ref FwpmFilter0 filter,
        IntPtr securityDescriptor,
        out ulong id);

    [DllImport("fwpmu.dll", EntryPoint = "FwpmFilterDeleteById0", SetLastError = true)]
    private static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

    [DllImport("fwpmu.dll", EntryPoint = "FwpmEngineClose0", SetLastError = true)]
    private static extern uint FwpmEngineClose0(IntPtr engineHandle);

    /// <summary>The FWP_BYTE_BLOB that ALE_APP_ID matches; freed with FwpmFreeMemory0.</summary>
    [DllImport("fwpmu.dll", EntryPoint = "FwpmGetAppIdFromFileName0", SetLastError = true)]
    private static extern uint FwpmGetAppIdFromFileName0(
        [MarshalAs(UnmanagedType.LPWStr)] string fileName,
        out IntPtr appId);

    /// <summary>
    /// Takes the pointer by reference; used here to free the app-id blob.
    /// </summary>
    [DllImport("fwpmu.dll", EntryPoint = "FwpmFreeMemory0", SetLastError = true)]
    private static extern void FwpmFreeMemory0(ref IntPtr p);

    // ---------------- WFP-определения ----------------

    private static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");

    private static readonly Guid SubLayerUniversal = new("eebecc03-ced4-4380-819a-2734397b2b74");
    private static readonly Guid ConditionAleAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    private const uint RpcCAuthnWinnt = 10;

    private const uint FwpActionBlock = 0x00001001;

    private const uint FwpUInt64 = 0x00000004;
    private const uint FwpByteBlob = 0x0000000C;

    private const uint FwpMatchEqual = 0;

    /// <summary>
    /// The filter weight is a 64-bit value; an FwpValue0 of type UINT64 holds a pointer to it.
    /// </summary>
    private const ulong BlockWeight = 0xFFFFFFFFUL;

    /// <summary>
    /// Ids of filters added in the current session, in add order; emptied by every Clear.
    /// </summary>
    private readonly List<ulong> _filterIds = new();
    /// <summary>
    /// Zero means no open session.
    /// </summary>
    private IntPtr _engineHandle = IntPtr.Zero;

    /// <summary>
    /// Used only as the filter's provider-data field, which stays zeroed.
    /// </summary>
    private struct FwpByteBlob0
    {
        public uint Size;
        public IntPtr Data;
    }

    private struct FwpValue0
    {
        public uint Type;        // WfpValueType — uint, 4 байта
        public ulong Value;      // union выровнен по 8
    }

    private struct FwpmAction0
    {
        public uint Type;        // WfpActionType — uint, 4 байта
        public Guid FilterType;
    }

    private struct FwpmDisplayData0
    {
        public IntPtr Name;
        public IntPtr Description;
    }

    /// <summary>
    /// Sequential layout: field order and types mirror the native filter structure passed by
    /// reference to FwpmFilterAdd0, so reordering or retyping a field changes what the native side
    /// reads.
    /// </summary>
    private struct FwpmFilter0
    {
        public Guid FilterKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public IntPtr ProviderKey;
        public FwpByteBlob0 ProviderData;
        public Guid LayerKey;
        public Guid SubLayerKey;
        public FwpValue0 Weight;
        public uint NumFilterConditions;
        public IntPtr FilterCondition;
        public FwpmAction0 Action;
        // The rawContext/providerContextKey union: 16 bytes at an 8-byte boundary.
        public ulong RawContext;
        public ulong ProviderContextKeyRest;
        public IntPtr Reserved;
        /// <summary>
        /// Left zero on input.
        /// </summary>
        public ulong FilterId;
        public FwpValue0 EffectiveWeight;
    }

    /// <summary>
    /// Placed in unmanaged memory by AllocStruct and referenced through FilterCondition.
    /// </summary>
    private struct FwpmFilterCondition0
    {
        public Guid FieldKey;
        public uint MatchType;   // WfpMatchType — uint, 4 байта
        public FwpValue0 ConditionValue;
    }
}
