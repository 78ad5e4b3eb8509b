/*
 * Connects to the flight simulator through the SimConnect native API and turns its position
 * messages into SimSnapshot values. EnsureDllLoaded searches the paths from CandidateDllPaths and
 * SteamLibraries for SimConnect.dll and loads the first one found, and TryConnect calls it before
 * any SimConnect_ function is used. TryConnect opens a session, registers the seven Variables as
 * one data definition and requests that data once per second. Poll then drains queued messages
 * into a snapshot. The handle field is the shared state that IsConnected, Poll and Disconnect all
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BellaTra
{
    /// <summary>
    /// 一帧状态快照 — 由 Poll() 填充
    /// </summary>
    public struct SimSnapshot
    {
        /// <summary>
        /// Poll fills these fields from the seven doubles in the order of the Variables table, so a
        /// field added here also needs a row there and an index in Poll.
        /// </summary>
        public double Lat;
        public double Lon;
        public double AltitudeFt;
        public double GroundSpeedKts;
        public double HeadingTrue;
        public double VerticalSpeedFpm;
        public bool OnGround;
    }

    /// <summary>
    /// SimConnect 客户端 — 在 P/Invoke 之上封装一个最小的连接包装器,
    /// 并暴露 Poll()/IsConnected, 后台离线时不崩溃。
    /// </summary>
    public class SimConnectClient : IDisposable
    {
        // Win32 LoadLibrary — 通过 P/Invoke([DllImport]) 直接调用 Win32 API。
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        // ---- P/Invoke : SimConnect.dll 导出函数 (非 COM, 直接 [DllImport]) ----
        [DllImport("SimConnect.dll", CharSet = CharSet.Ansi)]
        static extern int SimConnect_Open(out IntPtr phSimConnect, string szName,
            IntPtr hWnd, uint userEventWin32, IntPtr hEventHandle, uint configIndex);
        [DllImport("SimConnect.dll")]
        static extern int SimConnect_Close(IntPtr hSimConnect);
        [DllImport("SimConnect.dll", CharSet = CharSet.Ansi)]
        static extern int SimConnect_AddToDataDefinition(IntPtr hSimConnect, uint defineId,
            string datumName, string unitsName, uint datumType, float epsilon, uint datumId);
        [DllImport("SimConnect.dll")]
        static extern int SimConnect_RequestDataOnSimObject(IntPtr hSimConnect, uint requestId,
            uint defineId, uint objectId, uint period, uint flags,
            uint origin, uint interval, uint limit);
        [DllImport("SimConnect.dll")]
        static extern int SimConnect_GetNextDispatch(IntPtr hSimConnect,
            out IntPtr ppData, out uint pcbData);

        // ---- SimConnect 运行时常数 (来自 SDK headers/SimConnect.h) ----
        const uint DATATYPE_FLOAT64     = 4;  // SIMCONNECT_DATATYPE_FLOAT64
        /// <summary>
        /// All bits set (0xFFFFFFFF). It is passed as the datum id, so no per-field id is assigned.
        /// </summary>
        const uint UNUSED               = unchecked((uint)-1);
        const uint OBJECT_ID_USER       = 0;  // SIMCONNECT_OBJECT_ID_USER
        const uint PERIOD_SECOND        = 4;  // SIMCONNECT_PERIOD_SECOND
        const uint RECV_ID_EXCEPTION    = 1;  // SIMCONNECT_RECV_ID_EXCEPTION
        const uint RECV_ID_OPEN         = 2;  // SIMCONNECT_RECV_ID_OPEN
        const uint RECV_ID_QUIT         = 3;  // SIMCONNECT_RECV_ID_QUIT
        const uint RECV_ID_SIMOBJECT_DATA = 8; // SIMCONNECT_RECV_ID_SIMOBJECT_DATA

        /// <summary>
        /// The same define id groups the seven AddToDataDefinition calls and is then named in
        /// RequestDataOnSimObject, so the two must stay equal.
        /// </summary>
        const uint DEFINE_POSITION      = 1;
        const uint REQUEST_POSITION     = 1;

        // ---- 本桥跟踪的数据定义 (7 个字段, 顺序 = SimSnapshot) ----
        static readonly string[,] Variables = {
            { "PLANE LATITUDE",            "degrees"        },
            { "PLANE LONGITUDE",           "degrees"        },
            { "PLANE ALTITUDE",            "feet"           },
            { "GROUND VELOCITY",           "knots"          },
            { "PLANE HEADING DEGREES TRUE","degrees"        },
            { "VERTICAL SPEED",            "feet per minute" },
            { "SIM ON GROUND",             "bool"           },
        };

        /// <summary>
        /// IntPtr.Zero means not connected. Disconnect resets it to Zero, so a later TryConnect
        /// opens a fresh session.
        /// </summary>
        volatile IntPtr handle = IntPtr.Zero;

        // SimConnect.dll 完整路径(若已成功加载); 无则 null。
        static string loadedDllPath = null;

        /// <summary>
        /// 探针: 枚举本机可能的 SimConnect.dll 路径, 用 LoadLibrary 试加载;
        /// 成功则返回该路径, 否则返回 null。
        /// </summary>
        public static string EnsureDllLoaded()
        {
            // Only a success is cached, so after a failure each call scans every candidate path
            // again.
            if (loadedDllPath != null) return loadedDllPath;
            // CandidateDllPaths is a lazy iterator, so returning on the first load skips the later
            // probes, including the Steam registry and file lookups.
            foreach (string p in CandidateDllPaths()) {
                try {
                    if (!File.Exists(p)) continue;
                    IntPtr h = LoadLibrary(p);
                    if (h != IntPtr.Zero) {
                        // 留住 handle(加载后永不释放 → DLL 保留加载态, P/Invoke 仍可用)。
                        loadedDllPath = p;
                        return loadedDllPath;
                    }
                } catch { }
            }
            return null;
        }

        public bool IsConnected => handle != IntPtr.Zero;

        private string simulatorName;
        public string SimulatorName { get => simulatorName; private set => simulatorName = value; }

        /// <summary>
        /// 把本机所有可能的 SimConnect.dll 路径枚举出来 —— 顺序先程序目录、再 SDK 环境变量
        /// (%MSFS_SDK% 等)、再常见默认位置,
        /// 最后扫 Steam 的全部 library folder。
        /// </summary>
        private static IEnumerable<string> CandidateDllPaths()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(bin, "SimConnect.dll");
            // MSFS_SDK is tried before MSFS2024_SDK. An unset or empty variable yields no path.
            foreach (string env in new string[] { "MSFS_SDK", "MSFS2024_SDK" }) {
                string d = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(d))
                    yield return Path.Combine(d, "SimConnect SDK", "lib", "SimConnect.dll");
            }
            // MSFS SDK 默认安装位置
            yield return @"C:\MSFS SDK\SimConnect SDK\lib\SimConnect.dll";
            yield return @"C:\MSFS 2024 SDK\SimConnect SDK\lib\SimConnect.dll";
            // Steam: 根目录 + libraryfolders.vdf 中列出的所有 library folder
            foreach (string lib in SteamLibraries()) {
                yield return Path.Combine(lib, "steamapps", "common", "MicrosoftFlightSimulator", "SimConnect.dll");
                yield return Path.Combine(lib, "steamapps", "common", "Microsoft Flight Simulator 2024", "SimConnect.dll");
            }
        }

        /// <summary>Steam 根目录 + libraryfolders.vdf 里的路径 (把反斜杠规范化)。</summary>
        private static List<string> SteamLibraries()
        {
            List<string> libs = new List<string>();
            string steam = null;
            // If the key or value is missing, or the registry read throws, steam stays null and
            // the default install folder below is used.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                      if (k != null) steam = k.GetValue("SteamPath") as string; } catch { }
            if (string.IsNullOrEmpty(steam)) steam = @"C:\Program Files (x86)\Steam";
            // The registry value can use forward slashes, which are turned into backslashes. For
            // example, "c:/program files (x86)/steam" becomes "c:\program files (x86)\steam".
            steam = steam.Replace('/', '\\');
            libs.Add(steam);
            try {
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf)) {
                    // 每行形如: "path"   "D:\\SteamLibrary" (双反斜杠是 VDF 转义, 还原成单反斜杠)。
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")) {
                        // Each match yields the quoted value after "path". For example,
                        // D:\\SteamLibrary in the file becomes D:\SteamLibrary. The Contains check
                        // uses exact string comparison, so a path is skipped only if it is spelled
                        // the same as one already listed.
                        string p = m.Groups[1].Value.Replace("\\\\", "\\");
                        if (!libs.Contains(p)) libs.Add(p);
                    }
                }
            } catch { }
            return libs;
        }

        /// <summary>建立连接并注册数据定义。底层 DLL 载入/Open 任一失败都返回 false</summary>
        public bool TryConnect()
        {
            // An existing session returns true without registering the definition or requesting
            // data a second time.
            if (IsConnected) return true;
            if (EnsureDllLoaded() == null) return false;
            IntPtr h;
            int hr = SimConnect_Open(out h, "CalleTix SimBridge", IntPtr.Zero, 0u, IntPtr.Zero, 0u);
            // On failure the handle field is left at Zero, so IsConnected stays false and Poll
            // returns early.
            if (hr != 0 || h == IntPtr.Zero) {
                return false;
            }
            for (int i = 0; i < Variables.GetLength(0); i++) {
                // Every field is registered as FLOAT64, so the bool "SIM ON GROUND" also arrives
                // as a double.
                SimConnect_AddToDataDefinition(h, DEFINE_POSITION, Variables[i, 0], Variables[i, 1],
                    DATATYPE_FLOAT64, 0f, UNUSED);
            }
            // Data for the user aircraft arrives once per second, with the request id tied to
            // DEFINE_POSITION. The return codes of this call and of AddToDataDefinition are not
            // checked.
            SimConnect_RequestDataOnSimObject(h, REQUEST_POSITION, DEFINE_POSITION, OBJECT_ID_USER,
                PERIOD_SECOND, 0u, 0u, 0u, 0u);
            // The handle is stored last, so IsConnected turns true only after the data is set up.
            handle = h;
            return true;
        }

        /// <summary>
        /// Start of the value block inside a SIMOBJECT_DATA message. With seven fields, a message
        /// must be at least 40 + 8 × 7 = 96 bytes to be read.
        /// </summary>
        const int SIMOBJECT_DATA_OFFSET = 40;  // 消息内数值起始偏移

        /// <summary>
        /// 排空 recv 队列(每次最多 50 条), 取最新 SIMOBJECT_DATA → 输出 snapshot;
        /// 有新帧 → true; 无新帧/未连接/接收出错 → false, 不 throw。
        /// </summary>
        public bool Poll(out SimSnapshot snapshot)
        {
            snapshot = default;
            bool got = false;
            if (!IsConnected) return false;

            // Every data message overwrites the snapshot, so after the loop it holds the newest
            // frame among those drained.
            for (int i = 0; i < 50; i++) {                 // 最多取 50 帧避免死循环
                IntPtr ppData;
                uint cbData;
                int hr = SimConnect_GetNextDispatch(handle, out ppData, out cbData);
                if (hr != 0 || ppData == IntPtr.Zero) {
                    // 队列已空或接收异常 → 结束本轮, 不 throw
                    break;
                }
                // The message kind is the uint at byte offset 8 of the received block.
                uint dwID = (uint)Marshal.ReadInt32(ppData, 8);
                // A data message shorter than the full seven-double block is ignored rather than
                // read past its end.
                if (dwID == RECV_ID_SIMOBJECT_DATA && cbData >= SIMOBJECT_DATA_OFFSET + 8 * Variables.GetLength(0)) {
                    double[] v = new double[Variables.GetLength(0)];
                    Marshal.Copy(IntPtr.Add(ppData, SIMOBJECT_DATA_OFFSET), v, 0, v.Length);
                    snapshot.Lat           = v[0];  snapshot.Lon               = v[1];
                    snapshot.AltitudeFt    = v[2];  snapshot.GroundSpeedKts    = v[3];
                    snapshot.HeadingTrue   = v[4];  snapshot.VerticalSpeedFpm  = v[5];
                    // The flag arrives as a double: 1.0 gives true and 0.0 gives false.
                    snapshot.OnGround      = v[6] > 0.5;
                    got = true;
                } else if (dwID == RECV_ID_OPEN) {
                    // The session's application name is read as an ANSI string at offset 12. Any
                    // failure leaves SimulatorName unchanged.
                    try { SimulatorName = Marshal.PtrToStringAnsi(IntPtr.Add(ppData, 12)); } catch { }
                } else if (dwID == RECV_ID_QUIT) {
                    // Disconnect clears the handle, so the loop must stop here. A frame read
                    // earlier in the same batch is still returned with true.
                    Disconnect();
                    break;
                }
            }
            return got;
        }

        public void Disconnect()
        {
            // Calling this twice is harmless, and the handle is cleared even if Close throws.
            if (handle != IntPtr.Zero) {
                try { SimConnect_Close(handle); } catch { }
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Dispose only closes the session. The loaded DLL and the cached path stay in place.
        /// </summary>
        public void Dispose() { Disconnect(); }
    }
}
