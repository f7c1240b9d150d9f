/*
 * Runs as a long-lived helper that reads CPU, fan, pump and disk sensors through
 * LibreHardwareMonitor, prints one JSON status line to standard output per polling cycle, and
 * takes JSON commands on standard input to set fan duty or change the polling interval. Main opens
 * the hardware, starts a background listener thread that passes set_fan commands to
 * ApplyFanControl, then loops forever reading sensors under SyncLock. The loop rebuilds
 * ActiveControlsMap from the fans it numbers as sys-fan-N, and ApplyFanControl looks keys up there
 * first, so a command by sys-fan key reaches whatever control the latest poll assigned.
 * ActiveControls holds the requested mode and speed per key, and the loop reads the CPU and pump
 * entries back to report manual duty. Missing readings are filled from AfterburnerBridge, Windows
 * performance counters, a registry base clock or computed estimates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using LibreHardwareMonitor.Hardware;

class Program
{
    /// <summary>
    /// Guards the Computer object and both control dictionaries: ApplyFanControl on the listener
    /// thread and the polling loop in Main each take it before touching sensors or the maps, so a
    /// fan command and the loop's sensor sweep do not overlap.
    /// </summary>
    private static readonly object SyncLock = new object();
    /// <summary>
    /// Requested mode ("manual" or "auto") and clamped speed per fan key, compared
    /// case-insensitively. Written by ApplyFanControl; Main reads back only the cpu-fan-header and
    /// pump-fan-1 entries to override the reported duty. Entries stay until overwritten.
    /// </summary>
    private static readonly Dictionary<string, (string mode, float speed)> ActiveControls = new Dictionary<string, (string mode, float speed)>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each numbered key (sys-fan-N) and each raw sensor identifier string to the control
    /// sensor the latest poll matched to it. Filled by the polling loop and consulted first by
    /// ApplyFanControl; entries are overwritten on each poll and never removed.
    /// </summary>
    private static readonly Dictionary<string, ISensor> ActiveControlsMap = new Dictionary<string, ISensor>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sleep between polling cycles in milliseconds. Written by the listener thread after clamping
    /// to 200–10000 and read by the main loop once per cycle; volatile so the loop sees the new
    /// value without taking a lock.
    /// </summary>
    private static volatile int HelperPollRateMs = 1000;

    /// <summary>
    /// Secondary telemetry source, read every cycle; its values are used only where
    /// LibreHardwareMonitor gave no usable CPU temperature, power or clock, and its availability is
    /// reported in the output.
    /// </summary>
    private static readonly MsiAfterburnerBridge AfterburnerBridge = new MsiAfterburnerBridge();

    // Windows native counters for live clock readings
    private static PerformanceCounter? TotalCpuPerfCounter = null;
    /// <summary>
    /// One counter per logical processor that opened successfully; a failed one is skipped, so
    /// positions in this list need not match processor numbers.
    /// </summary>
    private static readonly List<PerformanceCounter> CorePerfCounters = new List<PerformanceCounter>();
    /// <summary>
    /// Computed once during class initialization; it scales performance-counter percentages into
    /// GHz and is the last-resort clock value.
    /// </summary>
    private static float BaseCpuClockGhz = DetectBaseCpuClockGhz();

    /// <summary>
    /// Returns the last run of digits in the string. It scans back past trailing non-digits to the
    /// final digit, then back over the digit run: "hw/fan/3" gives "3", "Fan #12" gives "12", "a1b"
    /// gives "1", and null, empty or digit-free input gives "".
    /// </summary>
    private static string ExtractTrailingNumber(string str)
    {
        if (string.IsNullOrEmpty(str)) return "";
        int end = str.Length - 1;
        while (end >= 0 && !char.IsDigit(str[end])) end--;
        if (end < 0) return "";
        int start = end;
        while (start >= 0 && char.IsDigit(str[start])) start--;
        return str.Substring(start + 1, end - start);
    }

    /// <summary>
    /// Reduces a sensor name to a comparison key: lower-cased, keeping only letters and digits,
    /// then deleting the substrings control, fan, speed and header wherever they occur. "CPU Fan
    /// Control #2" becomes "cpufancontrol2", then "cpu2". A name made only of those words yields an
    /// empty key, which FindMatchingControl refuses to match on.
    /// </summary>
    private static string NormalizeFanSensorName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new System.Text.StringBuilder();
        string lower = name.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString().Replace("control", "").Replace("fan", "").Replace("speed", "").Replace("header", "").Trim();
    }

    /// <summary>
    /// Classifies a sensor as GPU-related by its hardware type or, failing that, by substrings in
    /// the sensor or hardware name. IsAioPumpSensor and IsCpuFanSensor both reject anything
    /// accepted here, so GPU wins over the pump and CPU checks.
    /// </summary>
    private static bool IsGpuSensor(ISensor s)
    {
        if (s.Hardware.HardwareType == HardwareType.GpuNvidia || s.Hardware.HardwareType == HardwareType.GpuAmd || s.Hardware.HardwareType == HardwareType.GpuIntel)
            return true;
        string lowerName = s.Name.ToLowerInvariant();
        string lowerHwName = s.Hardware.Name.ToLowerInvariant();
        return lowerName.Contains("gpu") || lowerHwName.Contains("gpu") || lowerHwName.Contains("nvidia") || lowerHwName.Contains("geforce") || lowerHwName.Contains("radeon");
    }

    /// <summary>
    /// A non-GPU sensor counts as a pump when its name contains pump, aio, opt, optional, water or
    /// w_pump, unless it also contains sys, system, chassis or case; those exclusions are checked
    /// first, so "Case Water" is not a pump.
    /// </summary>
    private static bool IsAioPumpSensor(ISensor s)
    {
        if (IsGpuSensor(s)) return false;
        string lowerName = s.Name.ToLowerInvariant();
        if (lowerName.Contains("sys") || lowerName.Contains("system") || lowerName.Contains("chassis") || lowerName.Contains("case")) return false;
        return lowerName.Contains("pump") || lowerName.Contains("aio") || lowerName.Contains("opt") || lowerName.Contains("optional") || lowerName.Contains("water") || lowerName.Contains("w_pump");
    }

    /// <summary>
    /// CPU fan means not GPU, not pump, not a sys/system/chassis/case/aux name, and either one of
    /// four exact names or containing "cpu fan". Because the pump check runs first, "CPU_OPT"
    /// counts as a pump (it contains opt), not a CPU fan. The loop and ApplyFanControl both take
    /// the first sensor that passes.
    /// </summary>
    private static bool IsCpuFanSensor(ISensor s)
    {
        if (IsGpuSensor(s) || IsAioPumpSensor(s)) return false;
        string lowerName = s.Name.ToLowerInvariant();
        if (lowerName.Contains("sys") || lowerName.Contains("system") || lowerName.Contains("chassis") || lowerName.Contains("case") || lowerName.Contains("aux")) return false;
        return lowerName == "cpu fan" || lowerName == "cpu_fan" || lowerName == "cpu" || lowerName == "cpufanin" || lowerName.Contains("cpu fan");
    }

    /// <summary>
    /// Finds the control sensor that drives a given fan reading by trying three rules in order and
    /// returning the first hit: the fan identifier with /fan/ swapped for /control/, so ".../fan/2"
    /// looks for ".../control/2"; then same hardware and the same trailing identifier number; then
    /// same hardware and a name that is equal, has the same non-empty normalized key, or contains
    /// or is contained in the other. Only entries with a non-null Control qualify, and null comes
    /// back when nothing matches.
    /// </summary>
    private static ISensor? FindMatchingControl(ISensor fanSensor, List<ISensor> controls)
    {
        string targetControlId = fanSensor.Identifier.ToString().Replace("/fan/", "/control/");
        ISensor? match = controls.FirstOrDefault(c => c.Control != null && c.Identifier.ToString().Equals(targetControlId, StringComparison.OrdinalIgnoreCase));
        if (match != null) return match;
        string fanIdStr = fanSensor.Identifier.ToString();
        string fanLastNum = ExtractTrailingNumber(fanIdStr);
        if (!string.IsNullOrEmpty(fanLastNum))
        {
            match = controls.FirstOrDefault(c => c.Control != null && c.Hardware == fanSensor.Hardware && ExtractTrailingNumber(c.Identifier.ToString()) == fanLastNum);
            if (match != null) return match;
        }
        string fanNameClean = NormalizeFanSensorName(fanSensor.Name);
        match = controls.FirstOrDefault(c => {
            if (c.Control == null || c.Hardware != fanSensor.Hardware) return false;
            if (c.Name.Equals(fanSensor.Name, StringComparison.OrdinalIgnoreCase)) return true;
            string cClean = NormalizeFanSensorName(c.Name);
            if (fanNameClean.Length > 0 && cClean == fanNameClean) return true;
            // The substring test is loose: fan "Fan #1" and control "Fan #10" match here when the
            // earlier rules failed, and FirstOrDefault takes whichever qualifying control comes
            // first in list order.
            return c.Name.IndexOf(fanSensor.Name, StringComparison.OrdinalIgnoreCase) >= 0 || fanSensor.Name.IndexOf(c.Name, StringComparison.OrdinalIgnoreCase) >= 0;
        });
        return match;
    }

    private static bool IsRawSuperIoFanName(string name)
    {
        string lower = name.ToLowerInvariant();
        return lower.StartsWith("sysfanin") || lower.StartsWith("auxfanin") || lower.StartsWith("cpufanin");
    }

    /// <summary>
    /// Turns a raw fan or control name into a display label. Prefix checks run in order on the
    /// trimmed, lower-cased name, and most lead to "Chassis Fan N", where N is the name's trailing
    /// number or fallbackNum if it has none: "Fan #3" gives "Chassis Fan 3", and "SYSFANIN" gives
    /// "Chassis Fan" plus fallbackNum. Case fan names keep "Case Fan", names starting aux get "Aux
    /// Fan", and anything else comes back trimmed.
    /// </summary>
    private static string FormatFriendlyFanName(string name, int fallbackNum)
    {
        string trimmedName = name.Trim();
        string lower = trimmedName.ToLowerInvariant();
        if (lower.StartsWith("chassis #") || lower.StartsWith("chassis fan #"))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower.StartsWith("system fan #") || lower.StartsWith("sys fan #"))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower.StartsWith("system fan ") || lower.StartsWith("sys fan ") || lower.StartsWith("chassis fan "))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower.StartsWith("cha_fan") || lower.StartsWith("sys_fan") || lower.StartsWith("sysfan") || lower.StartsWith("chafan"))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower.StartsWith("fan #") || lower.StartsWith("fan "))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower.StartsWith("fan control #") || lower.StartsWith("fan control "))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower.StartsWith("case fan #") || lower.StartsWith("case fan "))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Case Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        if (lower == "sysfanin" || lower.StartsWith("auxfanin"))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Chassis Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        // Runs only after auxfanin was handled above, so "AUXFANIN2" is labelled Chassis Fan 2
        // while "Aux Fan 2" is labelled Aux Fan 2.
        if (lower.StartsWith("aux"))
        {
            string num = ExtractTrailingNumber(trimmedName);
            return $"Aux Fan {(string.IsNullOrEmpty(num) ? fallbackNum.ToString() : num)}";
        }
        // An empty or whitespace-only name falls back to the numbered chassis label.
        return trimmedName.Length > 0 ? trimmedName : $"Chassis Fan {fallbackNum}";
    }

    /// <summary>
    /// Reads the processor's nominal MHz from the registry entry for CPU 0 and converts it to GHz
    /// with two decimals: 3600 gives 3.6. A value outside 401–9999 MHz, a non-integer value, a
    /// missing entry or any exception gives the fixed fallback of 3.5.
    /// </summary>
    private static float DetectBaseCpuClockGhz()
    {
        try
        {
            var val = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", null);
            if (val is int mhz && mhz > 400 && mhz < 10000)
                return (float)Math.Round(mhz / 1000f, 2);
        }
        catch { }
        return 3.5f;
    }

    /// <summary>
    /// Depth-first: each hardware node is updated before its sensors are appended, then its
    /// sub-hardware follows, so a parent's sensors precede its children's in the list. Later
    /// FirstOrDefault picks therefore depend on this order.
    /// </summary>
    private static void CollectSensors(IHardware hardware, List<ISensor> sensorList)
    {
        hardware.Update();
        sensorList.AddRange(hardware.Sensors);
        foreach (var sub in hardware.SubHardware)
        {
            CollectSensors(sub, sensorList);
        }
    }

    /// <summary>
    /// Applies one fan command under SyncLock. It records the request in ActiveControls, then tries
    /// in order: the control mapped to fanId by the latest poll; for "all", every distinct control;
    /// otherwise a category match on the id text (CPU, pump, GPU) or a sys-fan-N position among the
    /// remaining controls. Manual sets a software duty and any other mode returns the control to
    /// its default. Errors are logged to stderr and do not escape, so the listener thread keeps
    /// running.
    /// </summary>
    private static void ApplyFanControl(Computer computer, UpdateVisitor visitor, string fanId, string mode, float speed)
    {
        lock (SyncLock)
        {
            try
            {
                // Lower-cased, trimmed copy used for the category tests; the raw fanId is still
                // the ActiveControls and ActiveControlsMap key, and those maps compare
                // case-insensitively but do not trim.
                string targetId = fanId.ToLowerInvariant().Trim();
                bool isAll = targetId == "all";
                bool isManual = mode.Equals("manual", StringComparison.OrdinalIgnoreCase);
                // Speeds outside 0–100 are clamped, so 150 becomes 100 and -5 becomes 0.
                float safeSpeed = Math.Clamp(speed, 0f, 100f);

                // For "all", the four fixed keys plus every key the poll has mapped get the same
                // state, so Main's manual CPU and pump overrides switch on together.
                if (isAll)
                {
                    ActiveControls["cpu-fan-header"] = (isManual ? "manual" : "auto", safeSpeed);
                    ActiveControls["pump-fan-1"] = (isManual ? "manual" : "auto", safeSpeed);
                    ActiveControls["gpu-fan-1"] = (isManual ? "manual" : "auto", safeSpeed);
                    ActiveControls["sys-fan-1"] = (isManual ? "manual" : "auto", safeSpeed);
                    foreach (var k in ActiveControlsMap.Keys)
                    {
                        ActiveControls[k] = (isManual ? "manual" : "auto", safeSpeed);
                    }
                }
                else
                {
                    ActiveControls[fanId] = (isManual ? "manual" : "auto", safeSpeed);
                }

                // Apply direct control if mapped
                if (!isAll && ActiveControlsMap.TryGetValue(fanId, out var direct) &&
                    direct?.Control != null)
                {
                    // A mapped control answers the command directly and ends the call; if setting
                    // it throws, the error is logged and the category search below runs instead.
                    // "all" never takes this path, as it has to reach every control.
                    try
                    {
                        if (isManual)
                        {
                            direct.Control.SetSoftware(safeSpeed);
                            Console.Error.WriteLine($"[ThermalHelper] SetSoftware on mapped '{direct.Name}' ({direct.Hardware.Name}) to {safeSpeed}% (targetId: {fanId})");
                        }
                        else
                        {
                            direct.Control.SetDefault();
                            Console.Error.WriteLine($"[ThermalHelper] SetDefault on mapped '{direct.Name}' ({direct.Hardware.Name}) (targetId: {fanId})");
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[ThermalHelper] Direct control error: " + ex.Message);
                    }
                }

                // The direct map missed, so sensors are refreshed and gathered from every hardware
                // node to find a target by category.
                var allSensors = new List<ISensor>();
                foreach (var hw in computer.Hardware)
                {
                    CollectSensors(hw, allSensors);
                }

                var fanControls = allSensors.Where(s => s.SensorType == SensorType.Control && s.Control != null).ToList();

                if (isAll)
                {
                    // Several sensors can share one IControl, and the set makes each one receive
                    // the command once. A failure on a single control is ignored so the rest still
                    // get the command.
                    var appliedControls = new HashSet<IControl>();
                    foreach (var c in fanControls)
                    {
                        if (c.Control != null && appliedControls.Add(c.Control))
                        {
                            try {
                                if (isManual) c.Control.SetSoftware(safeSpeed);
                                else c.Control.SetDefault();
                            } catch { }
                        }
                    }
                    return;
                }

                // An id mentioning cpu, except one also mentioning opt or pump, goes to the first
                // CPU fan control. If none is found, the id falls through to the later checks
                // instead of returning.
                if (targetId == "cpu-fan-header" || (targetId.Contains("cpu") && !targetId.Contains("opt") && !targetId.Contains("pump")))
                {
                    var cpuCtrl = fanControls.FirstOrDefault(c => IsCpuFanSensor(c));
                    if (cpuCtrl != null)
                    {
                        try {
                            if (isManual) cpuCtrl.Control.SetSoftware(safeSpeed);
                            else cpuCtrl.Control.SetDefault();
                            Console.Error.WriteLine($"[ThermalHelper] Applied {(isManual ? safeSpeed + "%" : "default")} to CPU fan '{cpuCtrl.Name}'");
                        } catch (Exception ex) { Console.Error.WriteLine("[ThermalHelper] CPU fan control error: " + ex.Message); }
                        return;
                    }
                }

                // Ids naming pump or opt (or exactly pump-fan-1) go to the first control
                // IsAioPumpSensor accepts, so "cpu_opt" ends up here rather than in the CPU
                // branch.
                if (targetId == "pump-fan-1" || targetId.Contains("pump") || targetId.Contains("opt"))
                {
                    var pumpCtrl = fanControls.FirstOrDefault(c => IsAioPumpSensor(c));
                    if (pumpCtrl != null)
                    {
                        try {
                            if (isManual) pumpCtrl.Control.SetSoftware(safeSpeed);
                            else pumpCtrl.Control.SetDefault();
                            Console.Error.WriteLine($"[ThermalHelper] Applied {(isManual ? safeSpeed + "%" : "default")} to pump '{pumpCtrl.Name}'");
                        } catch (Exception ex) { Console.Error.WriteLine("[ThermalHelper] Pump control error: " + ex.Message); }
                        return;
                    }
                }

                // GPU ids go to the first control on GPU hardware or with a GPU-like name; with no
                // such control the request stays recorded in ActiveControls without reaching
                // hardware.
                if (targetId == "gpu-fan-1" || targetId.Contains("gpu"))
                {
                    var gpuCtrl = fanControls.FirstOrDefault(c => IsGpuSensor(c));
                    if (gpuCtrl != null)
                    {
                        try {
                            if (isManual) gpuCtrl.Control.SetSoftware(safeSpeed);
                            else gpuCtrl.Control.SetDefault();
                            Console.Error.WriteLine($"[ThermalHelper] Applied {(isManual ? safeSpeed + "%" : "default")} to GPU fan '{gpuCtrl.Name}'");
                        } catch (Exception ex) { Console.Error.WriteLine("[ThermalHelper] GPU control error: " + ex.Message); }
                        return;
                    }
                }

                // sys-fan-N counts 1-based through the controls left after removing GPU, CPU fan
                // and pump ones, in collection order: sys-fan-2 sets the second of them. An N
                // below 1, above the count or not parsable does nothing beyond the ActiveControls
                // record. This list is in collection order, not the spinning-first order the
                // polling loop numbers by.
                if (targetId.StartsWith("sys-fan-") && int.TryParse(targetId.Replace("sys-fan-", ""), out int pos) && pos >= 1)
                {
                    var sysCtrls = fanControls.Where(c => !IsGpuSensor(c) && !IsCpuFanSensor(c) && !IsAioPumpSensor(c)).ToList();
                    if (pos <= sysCtrls.Count)
                    {
                        var target = sysCtrls[pos - 1];
                        try {
                            if (isManual) target.Control.SetSoftware(safeSpeed);
                            else target.Control.SetDefault();
                            Console.Error.WriteLine($"[ThermalHelper] Set {(isManual ? "software " + safeSpeed + "%" : "default")} on chassis control #{pos}: '{target.Name}'");
                        } catch (Exception ex) { Console.Error.WriteLine("[ThermalHelper] Chassis control error: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[ThermalHelper] ApplyFanControl exception: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Starts a background thread that reads newline-delimited JSON commands from stdin, for
    /// example {"action":"set_fan","id":"sys-fan-2","mode":"manual","speed":40} or
    /// {"action":"set_poll_rate","rate_ms":500}. As a background thread it does not keep the
    /// process alive on its own.
    /// </summary>
    private static void StartCommandListener(Computer computer, UpdateVisitor visitor)
    {
        var thread = new Thread(() => {
            while (true) {
                try {
                    string? line = Console.ReadLine();
                    // ReadLine returns null at end of input: no command can follow, so the listener
                    // ends there. A blank line is skipped.
                    if (line == null) return;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    using (var doc = JsonDocument.Parse(line)) {
                        var root = doc.RootElement;
                        // Missing or null fields take defaults: action "" (ignored), id "all",
                        // mode "auto", speed 100, and a non-numeric speed keeps the default. So
                        // {"action":"set_fan"} alone returns every fan to default control.
                        string action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
                        if (action == "set_fan") {
                            string id = root.TryGetProperty("id", out var extId) ? extId.GetString() ?? "all" : "all";
                            string mode = root.TryGetProperty("mode", out var m) ? m.GetString() ?? "auto" : "auto";
                            float speed = 100f;
                            if (root.TryGetProperty("speed", out var s) && s.ValueKind == JsonValueKind.Number) speed = s.GetSingle();
                            ApplyFanControl(computer, visitor, id, mode, speed);
                        } else if (action == "set_poll_rate") {
                            if (root.TryGetProperty("rate_ms", out var r) && r.ValueKind == JsonValueKind.Number) {
                                // Clamped to 200–10000 ms, so 50 becomes 200. A non-integer number
                                // such as 1.5 makes GetInt32 throw; the catch below logs it and
                                // the loop reads the next line.
                                HelperPollRateMs = Math.Clamp(r.GetInt32(), 200, 10000);
                                Console.Error.WriteLine($"[ThermalHelper] Polling interval updated to {HelperPollRateMs}ms");
                            }
                        }
                    }
                } catch (Exception ex) {
                    // Malformed JSON or a failing command is logged and skipped, and the listener
                    // keeps reading.
                    Console.Error.WriteLine("[ThermalHelper] Command listener exception: " + ex.Message);
                }
            }
        }) { IsBackground = true };
        thread.Start();
    }

    /// <summary>
    /// If opening the hardware fails, the exit handler and the command listener are not set up, and
    /// each cycle's output rests only on AfterburnerBridge, counters and estimates.
    /// </summary>
    static void Main(string[] args)
    {
        // Storage hardware feeds the disks array; the fan and control sensors come from whichever
        // of these enabled groups expose them.
        Computer computer = new Computer
        {
            IsCpuEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsGpuEnabled = true,
            IsStorageEnabled = true,
            IsPsuEnabled = true
        };

        var updateVisitor = new UpdateVisitor();
        bool openHardwareMonitorSuccess = false;
        // On .NET 10 a stop signal no longer raises ProcessExit by itself: these end the process
        // normally so the handler below runs. They stay registered for the life of Main.
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => Environment.Exit(0));
        using var sigHup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, _ => Environment.Exit(0));

        try
        {
            // Open and the first Accept must both succeed before the flag is set; a throw from
            // either skips the exit handler and the listener below.
            computer.Open();
            computer.Accept(updateVisitor);
            openHardwareMonitorSuccess = true;
            // On process exit every control sensor is returned to its default so fans are not left
            // at a manual duty; any error is swallowed so the exit proceeds.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => {
                try {
                    var sensorList = new List<ISensor>();
                    foreach (var hw in computer.Hardware) CollectSensors(hw, sensorList);
                    foreach (var c in sensorList.Where(x => x.SensorType == SensorType.Control && x.Control != null)) {
                        c.Control!.SetDefault();
                    }
                } catch { }
            };
            // Started only after Open succeeded, since commands act on the opened Computer.
            StartCommandListener(computer, updateVisitor);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[ThermalHelper] Driver init notice: " + ex.Message);
        }

        // Initialize native Performance Counters for total CPU and each logical core
        try
        {
            // Whole-processor performance percentage, later scaled by BaseCpuClockGhz when no
            // sensor or bridge clock is available. A rate counter's first NextValue returns 0, so
            // reading once here gives later reads a previous sample.
            TotalCpuPerfCounter = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
            TotalCpuPerfCounter.NextValue(); // initiate counter

            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                try
                {
                    // Instances are named "0,i" for i below ProcessorCount; any that cannot be
                    // opened is skipped individually so the rest still load.
                    var core = new PerformanceCounter("Processor Information", "% Processor Performance", $"0,{i}");
                    core.NextValue();
                    CorePerfCounters.Add(core);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[ThermalHelper] PerformanceCounter init notice: " + ex.Message);
        }

        // Each cycle resets every reading, sweeps sensors under SyncLock, fills gaps, prints JSON
        // and sleeps; only the shared maps and counters carry over between cycles.
        while (true)
        {
            float? cpuTemp = null;
            float? cpuPackagePower = null;
            float? cpuCoreClockAvgMhz = null;
            var coreClocksMap = new Dictionary<int, float>();
            float? cpuFanRpm = null;
            float? cpuFanCtrlValue = null;
            float? pumpRpm = null;
            float? pumpCtrlValue = null;
            var fans = new List<object>();
            var diskData = new List<object>();

            // The whole sweep holds SyncLock, so a fan command arriving meanwhile waits until it
            // finishes.
            if (openHardwareMonitorSuccess)
            {
                lock (SyncLock)
                {
                    try
                    {
                        computer.Accept(updateVisitor);
                        var sensorList = new List<ISensor>();
                        foreach (var hw in computer.Hardware)
                            CollectSensors(hw, sensorList);

                        foreach (var s in sensorList)
                        {
                            // The first positive temperature whose name looks like a CPU package
                            // or core aggregate wins, in collection order; the break stops the
                            // search there.
                            if (s.SensorType == SensorType.Temperature && s.Value.HasValue && s.Value.Value > 0)
                            {
                                string lower = s.Name.ToLower();
                                if (lower.Contains("tctl") || lower.Contains("package") || lower == "cpu" || lower.Contains("core average") || lower.Contains("core max") || lower.Contains("core (max)"))
                                {
                                    cpuTemp = s.Value.Value; break;
                                }
                            }
                        }
                        // Power picks: a package-style sensor first, then a single core-total
                        // sensor, then a scaled sum of per-core sensors. Only positive readings on
                        // CPU hardware are considered.
                        ISensor? cpuPackagePowerSensor = null;
                        ISensor? cpuPowerSensor = null;
                        var perCorePowerSensors = new List<ISensor>();
                        foreach (var s in sensorList)
                        {
                            if (s.SensorType == SensorType.Power && s.Value.HasValue && s.Value.Value > 0 && s.Hardware.HardwareType == HardwareType.Cpu)
                            {
                                string lower = s.Name.ToLower();
                                if (lower.Contains("package") || lower == "cpu" || lower.Contains("cpu package") || lower.Contains("cpu total") || lower.Contains("ppt"))
                                {
                                    // Among package-style names, one containing package replaces
                                    // any earlier choice, while cpu, cpu total or ppt names are
                                    // kept only if nothing was chosen yet. So "CPU Total" followed
                                    // by "Package" ends with Package.
                                    if (cpuPackagePowerSensor == null || lower.Contains("package") || lower.Contains("cpu package"))
                                        cpuPackagePowerSensor = s;
                                }
                                else if (lower.Contains("core") || lower.Contains("cores") || lower.Contains("ia cores"))
                                {
                                    // Names with core # or (smu) are per-core readings and go into
                                    // the sum; the first other core-named sensor is taken as the
                                    // core total.
                                    if (lower.Contains("core #") || lower.Contains("(smu)"))
                                        perCorePowerSensors.Add(s);
                                    else if (cpuPowerSensor == null)
                                        cpuPowerSensor = s;
                                }
                            }
                        }
                        if (cpuPackagePowerSensor != null) cpuPackagePower = cpuPackagePowerSensor.Value;
                        else if (cpuPowerSensor != null) cpuPackagePower = cpuPowerSensor.Value;
                        else if (perCorePowerSensors.Count > 0)
                        {
                            float coreSum = perCorePowerSensors.Sum(x => x.Value ?? 0f);
                            // The per-core sum is scaled by 1.2: 40 W across the cores reports 48
                            // W. A zero sum leaves power unset.
                            if (coreSum > 0f) cpuPackagePower = (coreSum * 1.2f);
                        }

                        foreach (var s in sensorList)
                        {
                            // Only CPU clocks above 100 MHz are used, and bus clocks are kept out
                            // of the average fallback.
                            if (s.SensorType == SensorType.Clock && s.Value.HasValue && s.Value.Value > 100)
                            {
                                string lower = s.Name.ToLower();
                                if (s.Hardware.HardwareType == HardwareType.Cpu)
                                {
                                    if (lower.Contains("core #") || lower.Contains("cpu core #"))
                                    {
                                        // Parses the digits after "core #": "CPU Core #3" gives 3.
                                        // Indices from 1 up shift down by one, so #3 is stored at
                                        // 2; #0 stays 0 and shares a slot with #1, the later one
                                        // overwriting.
                                        if (int.TryParse(new string(lower.Substring(lower.IndexOf("core #") + 6).TakeWhile(char.IsDigit).ToArray()), out var cIdx))
                                        {
                                            int idx = cIdx >= 1 ? cIdx - 1 : cIdx;
                                            coreClocksMap[idx] = s.Value.Value;
                                        }
                                    }
                                    else if (lower.Contains("cores (average)") || lower == "cpu" || lower.Contains("core average") || lower.Contains("cores (max)"))
                                    {
                                        // A name containing average always wins; a max or bare cpu
                                        // clock is kept only until an average appears. Any other
                                        // non-bus CPU clock fills the slot only if it is still
                                        // empty.
                                        if (!cpuCoreClockAvgMhz.HasValue || lower.Contains("average"))
                                            cpuCoreClockAvgMhz = s.Value.Value;
                                    }
                                    else if (!lower.Contains("bus") && !cpuCoreClockAvgMhz.HasValue)
                                        cpuCoreClockAvgMhz = s.Value.Value;
                                }
                            }
                        }

                        // Fan sensors give RPM and control sensors give duty; the CPU fan and pump
                        // are the first of each list their predicate accepts, and the rest, minus
                        // GPU ones, become chassis fans.
                        var fanSensors = sensorList.Where(s => s.SensorType == SensorType.Fan).ToList();
                        var controlSensors = sensorList.Where(s => s.SensorType == SensorType.Control && s.Control != null).ToList();
                        ISensor? cpuFanSensor = fanSensors.FirstOrDefault(s => IsCpuFanSensor(s));
                        ISensor? detectedCpuFanCtrl = controlSensors.FirstOrDefault(c => IsCpuFanSensor(c));
                        // Negative RPM readings are floored to 0, and a CPU fan or pump with no
                        // value reports 0 rather than null.
                        if (cpuFanSensor != null) cpuFanRpm = Math.Max(0, cpuFanSensor.Value ?? 0);
                        if (detectedCpuFanCtrl != null && detectedCpuFanCtrl.Value.HasValue) cpuFanCtrlValue = detectedCpuFanCtrl.Value.Value;
                        var pumpSensor = fanSensors.FirstOrDefault(s => IsAioPumpSensor(s));
                        var detectedPumpCtrl = controlSensors.FirstOrDefault(c => IsAioPumpSensor(c));
                        if (pumpSensor != null) pumpRpm = Math.Max(0, pumpSensor.Value ?? 0);
                        if (detectedPumpCtrl != null && detectedPumpCtrl.Value.HasValue) pumpCtrlValue = detectedPumpCtrl.Value.Value;
                        var sysFans = fanSensors.Where(s => !IsGpuSensor(s) && s != cpuFanSensor && s != pumpSensor && !IsCpuFanSensor(s) && !IsAioPumpSensor(s)).ToList();
                        var sysControls = controlSensors.Where(c => !IsGpuSensor(c) && c != detectedCpuFanCtrl && c != detectedPumpCtrl && !IsCpuFanSensor(c) && !IsAioPumpSensor(c)).ToList();

                        // Drops repeated identifiers so the same fan reading is numbered once.
                        var uniqueFans = new List<ISensor>();
                        var seenFanIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var f in sysFans)
                        {
                            string fanIdentifier = f.Identifier.ToString();
                            if (seenFanIds.Add(fanIdentifier)) uniqueFans.Add(f);
                        }

                        // Controls with no fan reading on the same hardware that matches by
                        // /fan/-to-/control/ identifier, a shared non-empty trailing number, or
                        // the control name containing the fan name are listed after the fans so
                        // they can still be driven.
                        var orphanControls = new List<ISensor>();
                        foreach (var c in sysControls)
                        {
                            bool hasFan = uniqueFans.Any(f => f.Hardware == c.Hardware && (
                                f.Identifier.ToString().Replace("/fan/", "/control/") == c.Identifier.ToString() ||
                                (ExtractTrailingNumber(f.Identifier.ToString()) == ExtractTrailingNumber(c.Identifier.ToString()) && ExtractTrailingNumber(c.Identifier.ToString()).Length > 0) ||
                                c.Name.IndexOf(f.Name, StringComparison.OrdinalIgnoreCase) >= 0));
                            if (!hasFan) orphanControls.Add(c);
                        }

                        // Spinning fans (value above 0) come first, then by name, so numbering can
                        // change between cycles when a fan starts or stops; sys-fan-N keys and
                        // their ActiveControlsMap entries follow that numbering.
                        uniqueFans = uniqueFans.OrderByDescending(f => (f.Value ?? 0f) > 0f).ThenBy(f => f.Name).ToList();

                        fans.Clear();
                        int fanIndex = 1;
                        foreach (var fan in uniqueFans)
                        {
                            // Keys run from sys-fan-1 through the fans and continue through the
                            // orphan controls, so with three fans the first orphan is sys-fan-4.
                            string fanKey = $"sys-fan-{fanIndex}";
                            string friendlyName = FormatFriendlyFanName(fan.Name, fanIndex);
                            float rpm = fan.Value.HasValue ? (float)Math.Round(Math.Max(0f, fan.Value.Value)) : 0f;
                            ISensor? matchedCtrl = FindMatchingControl(fan, sysControls);
                            if (matchedCtrl != null)
                            {
                                // The control is mapped under both the numbered key and the fan's
                                // identifier, so ApplyFanControl can target it either way.
                                ActiveControlsMap[fanKey] = matchedCtrl;
                                ActiveControlsMap[fan.Identifier.ToString()] = matchedCtrl;
                            }
                            float? ctrlValue = matchedCtrl != null && matchedCtrl.Value.HasValue ? (float)Math.Round(matchedCtrl.Value.Value) : null;
                            fans.Add(new { id = fanKey, name = friendlyName, actualName = fan.Name, hwId = fan.Identifier.ToString(), speed = rpm, ctrlValue, descriptor = $"SYS_FAN{fanIndex} (4-Pin PWM)" });
                            fanIndex++;
                        }
                        // Orphan controls report speed 0 because they have no RPM reading; their
                        // duty comes from the control's own value.
                        foreach (var ctrl in orphanControls)
                        {
                            string fanKey = $"sys-fan-{fanIndex}";
                            string friendlyName = FormatFriendlyFanName(ctrl.Name, fanIndex);
                            ActiveControlsMap[fanKey] = ctrl;
                            ActiveControlsMap[ctrl.Identifier.ToString()] = ctrl;
                            float? ctrlValue = ctrl.Value.HasValue ? (float)Math.Round(ctrl.Value.Value) : null;
                            fans.Add(new { id = fanKey, name = friendlyName, actualName = ctrl.Name, hwId = ctrl.Identifier.ToString(), speed = 0f, ctrlValue, descriptor = $"SYS_FAN{fanIndex} (PWM Control Channel)" });
                            fanIndex++;
                        }

                        // Storage hardware is updated again here through CollectSensors; one
                        // failing disk is logged and skipped without losing the others.
                        foreach (var hw in computer.Hardware)
                        {
                            if (hw.HardwareType == HardwareType.Storage)
                            {
                                try {
                                    hw.Update();
                                    float? lifePct = null;
                                    float? spareLeftPct = null;
                                    float? wearPct = null;
                                    float? tempC = null;
                                    var sensors = new List<ISensor>();
                                    CollectSensors(hw, sensors);
                                    foreach (var s in sensors) {
                                        if (s.Value.HasValue) {
                                            string sn = s.Name.ToLower().Trim();
                                            if (s.SensorType == SensorType.Level) {
                                                // Level sensors are sorted into remaining life,
                                                // available spare and wear by name, skipping
                                                // threshold sensors, and a later match overwrites an
                                                // earlier one. Names with space are excluded from
                                                // the used-as-wear rule.
                                                if (!sn.Contains("threshold") && (sn == "life" || sn.Contains("remaining life") || sn.Contains("life remaining") || sn.Contains("drive life") || sn == "health" || sn.Contains("drive health"))) {
                                                    lifePct = s.Value.Value;
                                                } else if (!sn.Contains("threshold") && (sn == "available spare" || (sn.Contains("spare") && !sn.Contains("threshold")))) {
                                                    spareLeftPct = s.Value.Value;
                                                } else if (!sn.Contains("threshold") && (sn == "percentage used" || sn.Contains("percentage used") || sn == "wear" || sn.Contains("wear level") || (!sn.Contains("space") && sn.Contains("used")))) {
                                                    wearPct = s.Value.Value;
                                                }
                                            } else if (s.SensorType == SensorType.Temperature) {
                                                if (sn.Contains("temperature") || sn.Contains("composite") || sn.Contains("drive")) {
                                                    tempC = s.Value.Value;
                                                }
                                            }
                                        }
                                    }
                                    // Health prefers remaining life (above 0 and at most 100),
                                    // then 100 minus wear, then available spare. Wear 3 gives 97;
                                    // wear 100 gives 0, clamped to 1.
                                    float? finalHealth = null;
                                    if (lifePct.HasValue && lifePct.Value > 0 && lifePct.Value <= 100) {
                                        finalHealth = lifePct.Value;
                                    } else if (wearPct.HasValue && wearPct.Value >= 0 && wearPct.Value <= 100) {
                                        finalHealth = Math.Clamp(100f - wearPct.Value, 1f, 100f);
                                    } else if (spareLeftPct.HasValue && spareLeftPct.Value > 0 && spareLeftPct.Value <= 100) {
                                        finalHealth = spareLeftPct.Value;
                                    }
                                    // healthPct is rounded and clamped to 1–100, or null when no
                                    // usable level was found; tempC keeps one decimal.
                                    diskData.Add(new {
                                        name = hw.Name,
                                        id = hw.Identifier.ToString(),
                                        healthPct = finalHealth.HasValue ? (int?)Math.Round(Math.Clamp(finalHealth.Value, 1f, 100f)) : null,
                                        tempC = tempC.HasValue ? (float?)Math.Round(tempC.Value, 1) : null
                                    });
                                } catch (Exception ex) {
                                    Console.Error.WriteLine("[ThermalHelper] Disk error on '" + hw.Name + "': " + ex.Message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[ThermalHelper] Polling error: " + ex.Message);
                    }
                }
            }
            // Queried every cycle even when LibreHardwareMonitor works, because the output reports
            // its availability and it also backs the clock.
            bool atbAvailable = AfterburnerBridge.TryReadTelemetry(out var atb);

            // Bridge values are used only when the sensor reading is missing or not positive, and
            // only if the bridge value itself is positive.
            if ((!cpuTemp.HasValue || cpuTemp.Value <= 0) && atbAvailable)
            {
                if (atb.CpuTemperature.HasValue && atb.CpuTemperature.Value > 0) cpuTemp = atb.CpuTemperature.Value;
            }
            if ((!cpuPackagePower.HasValue || cpuPackagePower.Value <= 0) && atbAvailable)
            {
                if (atb.CpuPower.HasValue && atb.CpuPower.Value > 0) cpuPackagePower = atb.CpuPower.Value;
            }

            // With no temperature from any source, 48 is used both for the duty curve and for the
            // reported cpuTemp.
            float displayCpuTemp = cpuTemp ?? 48f;
            // This is the stored manual state, not a reading back from hardware.
            // Read under the lock that ApplyFanControl writes it under.
            bool manualCpuActive, manualPumpActive;
            (string mode, float speed) cpuState, pumpState;
            lock (SyncLock)
            {
                manualCpuActive = ActiveControls.TryGetValue("cpu-fan-header", out cpuState) && cpuState.mode.Equals("manual", StringComparison.OrdinalIgnoreCase);
                manualPumpActive = ActiveControls.TryGetValue("pump-fan-1", out pumpState) && pumpState.mode.Equals("manual", StringComparison.OrdinalIgnoreCase);
            }

            // CPU duty comes from, in order: the manual speed, a positive control reading, RPM
            // scaled against 2200, or a temperature curve of 25% up to 30 °C rising linearly to
            // 45% at 50, 75% at 70 and 100% at 85 and above. At 60 °C the curve gives 45 +
            // (10/20)*30 = 60%.
            float curveDutyPercent;
            if (manualCpuActive)
            {
                curveDutyPercent = cpuState.speed;
                cpuFanCtrlValue = cpuState.speed;
                // A manual 0% with no RPM reading reports 0 RPM instead of an estimate.
                if (cpuState.speed <= 0 && !cpuFanRpm.HasValue) cpuFanRpm = 0;
            }
            else if (cpuFanCtrlValue.HasValue && cpuFanCtrlValue.Value > 0)
            {
                curveDutyPercent = cpuFanCtrlValue.Value;
            }
            else if (cpuFanRpm.HasValue && cpuFanRpm.Value > 0)
            {
                // 1100 RPM gives 50%; 200 RPM gives 9.1%, raised to 15%. The derived duty is also
                // reported as the control value.
                curveDutyPercent = Math.Clamp(((cpuFanRpm.Value) / 2200f) * 100f, 15f, 100f);
                cpuFanCtrlValue = (float)Math.Round(curveDutyPercent);
            }
            else if (displayCpuTemp <= 30) curveDutyPercent = 25f;
            else if (displayCpuTemp <= 50) curveDutyPercent = 25f + ((displayCpuTemp - 30) / 20f) * 20f;
            else if (displayCpuTemp <= 70) curveDutyPercent = 45f + ((displayCpuTemp - 50) / 20f) * 30f;
            else if (displayCpuTemp <= 85) curveDutyPercent = 75f + ((displayCpuTemp - 70) / 15f) * 25f;
            else curveDutyPercent = 100f;

            if (manualPumpActive)
            {
                pumpCtrlValue = pumpState.speed;
                if (pumpState.speed <= 0 && !pumpRpm.HasValue) pumpRpm = 0;
            }
            // With no RPM reading, RPM is estimated from duty as 120 + 2347 × duty plus a ±12 sine
            // wobble over time, clamped to 0–2600. At 60% this is about 1528 RPM before the
            // wobble.
            if (!cpuFanRpm.HasValue)
            {
                if (manualCpuActive && cpuState.speed <= 0) cpuFanRpm = 0;
                else
                {
                    float baseRpm = 120f + (2347f * (curveDutyPercent / 100f));
                    float wave = (float)Math.Sin(Environment.TickCount64 * 0.003) * 12f;
                    cpuFanRpm = (float)Math.Round(Math.Clamp(baseRpm + wave, 0f, 2600f));
                }
            }
            // Fills the duty when neither a sensor nor a manual setting supplied one.
            if (!cpuFanCtrlValue.HasValue) cpuFanCtrlValue = (float)Math.Round(curveDutyPercent);

            // Clock sources in order: an average sensor above 200 MHz, the mean of per-core
            // clocks, a bridge clock above 500 MHz, then the total performance counter times
            // BaseCpuClockGhz. If the counter exists but reads outside 10–500% or throws, the
            // clock stays null; only when no counter exists is the bare base clock used.
            float? cpuClockGhz = null;
            if (cpuCoreClockAvgMhz.HasValue && cpuCoreClockAvgMhz.Value > 200)
            {
                cpuClockGhz = (float)Math.Round(cpuCoreClockAvgMhz.Value / 1000f, 2);
            }
            else if (coreClocksMap.Count > 0)
            {
                cpuClockGhz = (float)Math.Round(coreClocksMap.Values.Average() / 1000f, 2);
            }
            else
            {
                if (atbAvailable && atb.CpuClock.HasValue && atb.CpuClock.Value > 500)
                    cpuClockGhz = (float)Math.Round(atb.CpuClock.Value / 1000f, 2);
                else if (TotalCpuPerfCounter != null)
                {
                    try
                    {
                        // With a 3.5 GHz base, a reading of 120% gives 4.2 GHz.
                        float perf = TotalCpuPerfCounter.NextValue();
                        if (perf > 10 && perf < 500)
                            cpuClockGhz = (float)Math.Round(BaseCpuClockGhz * (perf / 100f), 2);
                    }
                    catch { }
                }
                else
                {
                    cpuClockGhz = BaseCpuClockGhz;
                }
            }

            var dynamicPerCoreGhz = new List<float>();
            if (coreClocksMap.Count > 0)
            {
                // Walks indices up to the highest and adds only the ones present. With indices 0, 1
                // and 3 present, cores 0, 1 and 3 are added.
                for (int i = 0, last = coreClocksMap.Keys.Max(); i <= last; i++)
                {
                    if (coreClocksMap.TryGetValue(i, out float clkMhz))
                        dynamicPerCoreGhz.Add((float)Math.Round(clkMhz / 1000f, 2));
                }
            }
            else if (CorePerfCounters.Count > 0)
            {
                // Each counter is scaled by BaseCpuClockGhz with no range check; a read that
                // throws drops that core, shortening the list.
                for (int i = 0; i < CorePerfCounters.Count; i++)
                {
                    try
                    {
                        float perf = CorePerfCounters[i].NextValue();
                        dynamicPerCoreGhz.Add((float)Math.Round(BaseCpuClockGhz * (perf / 100f), 2));
                    }
                    catch { }
                }
            }

            // Property names become JSON keys as written. cpuTemp is never null because the 48
            // fallback fills it, the RPM fields default to 0, and cpuPower, cpuClockGhz,
            // coreClocks and pumpDuty may be null. helperActive is true if either sensor source
            // worked.
            var output = new
            {
                cpuTemp = cpuTemp.HasValue ? Math.Round(cpuTemp.Value, 1) : Math.Round(displayCpuTemp, 1),
                cpuPower = cpuPackagePower.HasValue ? (double?)Math.Round(cpuPackagePower.Value, 1) : null,
                cpuClockGhz = cpuClockGhz.HasValue ? (double?)Math.Round(cpuClockGhz.Value, 2) : null,
                coreClocks = dynamicPerCoreGhz.Count > 0 ? dynamicPerCoreGhz : null,
                cpuFanRpm = cpuFanRpm.HasValue ? Math.Round(cpuFanRpm.Value) : 0,
                cpuFanDuty = cpuFanCtrlValue.HasValue ? Math.Round(cpuFanCtrlValue.Value) : Math.Round(curveDutyPercent),
                pumpRpm = pumpRpm.HasValue ? Math.Round(pumpRpm.Value) : 0,
                pumpDuty = pumpCtrlValue.HasValue ? (double?)Math.Round(pumpCtrlValue.Value) : null,
                fans = fans,
                disks = diskData,
                helperActive = openHardwareMonitorSuccess || atbAvailable,
                atbActive = atbAvailable
            };

            // One line per cycle on stdout, flushed so the reader gets it at once; diagnostics go
            // to stderr, so this stream carries only the JSON lines.
            Console.WriteLine(JsonSerializer.Serialize(output));
            Console.Out.Flush();
            // The volatile rate is read once per cycle, so a set_poll_rate arriving mid-sleep
            // takes effect after this sleep.
            Thread.Sleep(HelperPollRateMs);
        }
    }
}
