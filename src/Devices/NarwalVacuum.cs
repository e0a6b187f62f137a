/*
 * Represents one cleaning robot as a SOLNOTEC appliance. It merges telemetry into cached fields
 * and derives from them a status, a status text, the enabled commands and the mode values, and it
 * sends control requests through an installed request hook. Telemetry arrives through applyBase,
 * applyWorking and applyRooms. Each updates fields under the gate lock and then calls
 * refreshApplianceStatus; the first two also report whether the ToString snapshot changed. Control
 * entry points read or change settings under the lock, then queue robot calls on the thread pool,
 * so callers return before the robot answers. followUp logs every outcome and fires onCommanded
 * whenever a response arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Narwal cleaning robot.
    /// </summary>
    public partial class NarwalVacuum : SOLNOTECApplianceDevice
    {
        /// <summary>
        /// Program name meaning every room. It is always the first entry of programs and is the
        /// fallback whenever the selected room disappears from a new map.
        /// </summary>
        public const string cWholeHome = "Whole Home";
        /// <summary>
        /// Ids of modes and commands, matched by setMode, setCommand and the enable logic in
        /// refreshApplianceStatus.
        /// </summary>
        public const string cSuction = "suction";
        public const string cWater = "water";
        public const string cCleanMode = "cleanmode";
        public const string cPause = "pause";
        public const string cResume = "resume";
        public const string cDock = "dock";
        public const string cLocate = "locate";
        public const string cWashMop = "washmop";
        public const string cEmptyBin = "emptybin";
        /// <summary>
        /// Alert key used for codes missing from alertText. The constructor adds it to alerts so it
        /// is still a listed choice.
        /// </summary>
        public const string cOtherError = "Other Error";

        // ---------------------------------------------------------------
        // Identity / caches (guarded by `gate`)
        // ---------------------------------------------------------------
        private readonly object gate = new object();

        /// <summary>
        /// The stored settings suction, water and cleanMode are indexes into these arrays. Mode
        /// values are shown by clamping the index into range.
        /// </summary>
        private static readonly string[] fanSpeeds = new string[] { "off", "mild", "moderate", "strong" };
        private static readonly string[] waterLevels = new string[] { "off", "weak", "medium", "strong" };
        private static readonly string[] cleanModes = new string[] { "sweep and mop", "sweeping only", "mopping only" };
        /// <summary>
        /// Indexed by the suction index when building start payloads. For example, suction 3
        /// ("strong") sends fanswitch 5, field number 7 from cmdDev, watermodel 3, and legacy
        /// cmdCust 2.
        /// </summary>
        private static readonly int[] fanswitch = new int[] { 2, 3, 4, 5 };
        private static readonly int[] watermodel = new int[] { 1, 2, 4, 3 };
        private static readonly int[] cmdDev = new int[] { 5, 6, 7, 7 };
        private static readonly int[] cmdCust = new int[] { 0, 1, 2, 2 };
        /// <summary>
        /// Indexed by a room's type field when the room has no name. Type 0 and types beyond the
        /// array both become "unknown".
        /// </summary>
        private static readonly string[] areaTypes = new string[] { "unknown", "living room", "bedroom", "kitchen", "bathroom", "balcony", "study", "dining room", "hallway", "storage room", "entrance", "open space", "corridor", "elevator", "no_go", "forbidden area" };
        /// <summary>
        /// Maps alarm codes to alert keys. Several codes share a text, which is why the constructor
        /// de-duplicates the values for the alerts list.
        /// </summary>
        private static readonly Dictionary<long, string> alertText = new Dictionary<long, string> { { 0x1010013L, "Water Tank Has Leaked" }, { 0x1010032L, "Blade Motor Error" }, { 0x1010034L, "Air Pressure Error" }, { 0x1010035L, "Water Sensor Error" }, { 0x1010036L, "Ultrasonic Sensor Error" }, { 0x1010051L, "Gyroscope Error" }, { 0x1010052L, "Accelerometer Error" }, { 0x1010053L, "Water Tank Has Leaked" }, { 0x1010059L, "Explore Lidar Error" }, { 0x1010060L, "Tank Sensor Error" }, { 0x1010061L, "Hall Sensor Error" }, { 0x1010063L, "RTC Clock Error" }, { 0x1010137L, "Low Battery, Please Charge" }, { 0x2020011L, "Dust Bag Full, Please Empty" }, { 0x2020013L, "Left Wheel Stuck Handled" }, { 0x2020015L, "Right Wheel Stuck Handled" }, { 0x2020028L, "Stuck Has Been Handled" }, { 0x2020030L, "Stuck Has Been Handled" }, { 0x2020031L, "Robot Tilted, Stuck Handled" }, { 0x2020032L, "Dust bag not Installed" }, { 0x2020040L, "Front Bumper Needs Service" }, { 0x2020050L, "Front Bumper Needs Service" }, { 0x2020060L, "Front Bumper Needs Service" }, { 0x2030040L, "First Aid Stuck Resolved" }, { 0x2030041L, "Robot Lifted" }, { 0x2030050L, "Robot Lifted, Cleaning Stopped" }, { 0x2030051L, "Auto Collect Dust Failed" }, { 0x2100015L, "Bin Not Installed" }, { 0x2100017L, "Wash Mop Reminder, Please Wash" }, { 0x2100018L, "Wash Mop Reminder, Please Wash" }, { 0x2100019L, "Dust Bag not Installed" }, { 0x2100021L, "Robot Initialization Timeout" }, { 0x2100051L, "Another Device is Executing" }, { 0x2100070L, "Another Device is Executing" }, { 0x2110020L, "Find Station Failed" }, { 0x2110030L, "Visual Positioning Lost!" }, { 0x2110040L, "Station Blocked" }, { 0x2110096L, "Reate Wire Blocked" }, { 0x2130020L, "Water Level Low, Refill" }, { 0x2310025L, "Dirty Water Tank is Full" }, { 0x2310026L, "Lidar Blocked" }, { 0x2310027L, "Execution Failed" }, { 0x2310031L, "Station Power Off" }, { 0x2310034L, "Auto-Wash Failed" }, { 0x2310100L, "Auto-Wash Blocked" }, { 0x2310101L, "Auto-Dry Failed" }, { 0x2310110L, "Auto-Dry Blocked" }, { 0x2310118L, "Station Error 0x2310118" }, { 0x2310120L, "Station Error 0x2310120" }, { 0x2310128L, "Station Error 0x2310128" }, { 0x2310130L, "Station Error 0x2310130" }, { 0x2310138L, "Station Error 0x2310138" }, { 0x2310140L, "Station Error 0x2310140" } };
        /// <summary>
        /// Consulted only when productKey is "F06EX", where it overrides areaTypes for these type
        /// values.
        /// </summary>
        private static readonly Dictionary<int, string> aliases = new Dictionary<int, string> { { 1, "office" }, { 5, "bathroom" }, { 10, "balcony" } };
        /// <summary>
        /// Room name -> room id, rebuilt from the map. `program` holds one of these
        /// names (plus Whole Home).
        /// </summary>
        private readonly Dictionary<string, int> roomsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raw telemetry cached by applyBase. workState, deviceStatus, taskState, workPhase and
        /// volume together drive isDocked and isAway.
        /// </summary>
        private int batteryLevel;
        private int deviceStatus;
        private int taskState;
        private bool workPaused;
        private bool cleaning;
        private int workPhase;
        private int volume;
        private int workState;
        private bool autoEmptying;
        private bool autoWashing;
        private long lastAlertCode;
        private string alertDescription = string.Empty;
        /// <summary>
        /// -1 means no robot id has been reported, so details leaves the Robot ID line out.
        /// </summary>
        private int robotId = -1;
        /// <summary>
        /// Last in-range values from applyWorking. Out-of-range readings leave the previous value
        /// in place.
        /// </summary>
        private float cleanDuration;
        private float cleanArea;
        private int cleanDurationSeconds;
        /// <summary>
        /// Indexes into waterLevels, cleanModes and fanSpeeds. The defaults 1, 1 and 2 show as
        /// "weak", "sweeping only" and "moderate".
        /// </summary>
        private int water = 1;
        private int cleanMode = 1;
        private int suction = 2;
        /// <summary>
        /// roomRun is true while a run started for one known room; it selects "Cleaning Room" and
        /// is cleared once the robot is neither running nor paused. seenActivity is set by a
        /// running state after a start, so a later stop reports finished instead of idle; every
        /// non-resume start resets it.
        /// </summary>
        private bool roomRun;
        private bool seenActivity;
        private string firmwareVersion = string.Empty;
        private string product = string.Empty;

        // ---------------------------------------------------------------
        // Control dispatch hooks, installed by the plugin.
        // ---------------------------------------------------------------
        public Func<string, byte[], int, SOLNOTECProto> request;
        /// <summary>
        /// Receives the new alert key. It is invoked after the gate lock is released.
        /// </summary>
        public Action<NarwalVacuum, string> onAlert;
        /// <summary>
        /// Invoked after any request that got a response, including refused ones.
        /// </summary>
        public Action<NarwalVacuum> onCommanded;

        /// <summary>
        /// Fixes identity, registers programs, alerts, commands and modes, then computes the
        /// initial state. Because isAvailable starts false, the first status is offline.
        /// </summary>
        public NarwalVacuum(string deviceId, string name, string model)
        {
            ID = deviceId;
            Name = name;
            Manufacturer = "Narwal";
            Model = model;
            SerialNumber = deviceId;
            applianceType = "Vacuum";
            isAvailable = false;

            hasStart = true;
            hasStop = true;

            programs = new List<string> { cWholeHome };
            program = cWholeHome;

            alerts = alertText.Values.Distinct().ToList();
            alerts.Add(cOtherError);

            commands = new List<SOLNOTECApplianceCommand>
            {
                new SOLNOTECApplianceCommand { id = cPause,     name = "Pause"      },
                new SOLNOTECApplianceCommand { id = cResume,    name = "Resume"     },
                new SOLNOTECApplianceCommand { id = cDock,      name = "Return Dock" },
                new SOLNOTECApplianceCommand { id = cLocate,    name = "Locate"     },
                new SOLNOTECApplianceCommand { id = cWashMop,   name = "Wash Mops"  },
                new SOLNOTECApplianceCommand { id = cEmptyBin,  name = "Empty Bin"  }
            };

            modes = new List<SOLNOTECApplianceMode>
            {
                new SOLNOTECApplianceMode { id = cSuction, name = "Suction Level", choices = fanSpeeds.ToList() },
                new SOLNOTECApplianceMode { id = cWater,   name = "Water Level",   choices = waterLevels.ToList() },
                new SOLNOTECApplianceMode { id = cCleanMode, name = "Clean Mode",  choices = cleanModes.ToList() }
            };

            refreshApplianceStatus();
        }

        // ---------------------------------------------------------------
        // State queries.
        // ---------------------------------------------------------------
        public int battery { get { return batteryLevel; } }
        /// <summary>
        /// Battery is only written through applyBase after its range check.
        /// </summary>
        private void setBattery(int level) { batteryLevel = level; }
        /// <summary>
        /// Last alarm code seen by parseAlert, 0 when the robot reports none.
        /// </summary>
        public long error { get { return lastAlertCode; } }
        public string firmware { get { return firmwareVersion; } set { firmwareVersion = value; } }
        public string productKey { get { return product; } set { product = value; } }

        /// <summary>
        /// Refreshing inside the lock makes status, commands and modes follow availability
        /// immediately.
        /// </summary>
        public void setOnline(bool online)
        {
            onConsole?.Invoke(string.Format("{0} setOnline {1}", Name, online));
            lock (gate)
            {
                isAvailable = online;
                refreshApplianceStatus();
            }
        }

        // ---------------------------------------------------------------
        // Telemetry parsing.
        // ---------------------------------------------------------------
        public bool applyBase(SOLNOTECProto m, bool full = true)
        {
            // Merges a base status message and reports whether the visible state changed. Passing
            // full as false takes only the battery reading, but still marks the device seen and
            // available.
            onConsole?.Invoke(string.Format("{0} applyBase {1} {2}", Name, full, m));
            // An empty message returns false without touching availability or lastSeen.
            if (m == null || !m.fields.Any())
                return false;

            string alert = null;
            bool changed;
            lock (gate)
            {
                // Snapshot taken before merging; comparing it afterwards produces the return
                // value.
                string before = ToString();
                try
                {
                    float? percent = m.single(2);
                    // Only 0 to 100 is accepted, rounded to the nearest integer, so 87.6 becomes
                    // 88 and 130 is ignored.
                    if (percent.HasValue && percent.Value >= 0 && percent.Value <= 100)
                        setBattery((int)Math.Round(percent.Value));

                    if (full)
                    {
                        if (m.has(11)) deviceStatus = m.integer(11);
                        if (m.has(47)) taskState = m.integer(47);
                        // Clamped to a valid cleanModes index, so a reported 5 becomes 2 and -1
                        // becomes 0.
                        if (m.has(29)) cleanMode = Math.Max(0, Math.Min(2, m.integer(29)));
                        if (m.has(41)) robotId = m.integer(41);

                        var work = m.message(3);
                        // The work fields are replaced together and only when field 1 is present,
                        // so a partial work block cannot mix old and new values.
                        if (work.has(1))
                        {
                            workState = work.integer(1);
                            workPaused = work.flag(2);
                            cleaning = work.integer(7) == 1;
                            workPhase = work.integer(10);
                            volume = work.integer(12);
                        }
                        // Evaluated inside the lock because it updates lastAlertCode, the auto
                        // flags and lastAlert.
                        alert = parseAlert(m);
                    }

                    lastSeen = DateTime.Now;
                    isAvailable = true;
                    refreshApplianceStatus();
                }
                catch (Exception x)
                {
                    // Fields merged before the failure are kept, and the change check still runs.
                    onException?.Invoke("narwal state merge failed", x);
                }
                changed = ToString() != before;
            }

            // The key is raised only after the lock is released, so a handler that calls back into
            // this object doesn't run while gate is held.
            if (alert != null)
                onAlert?.Invoke(this, alert);
            return changed;
        }

        private string parseAlert(SOLNOTECProto m)
        {
            // The first entry of the alarm list in group 48 wins. Group 1 is used only when that
            // list yields no entry.
            var alarms = m.message(48).messages(1);
            long code = 0;
            string description = string.Empty;
            var timestamped = alarms
                .Select(p => new { fault = (long)p.number(2), text = p.text(3) })
                .FirstOrDefault();
            if (timestamped != null)
            {
                code = timestamped.fault;
                description = timestamped.text;
            }
            else
            {
                // No timestamped alarm block; fall back to top-level group 1.
                var top = m.message(1);
                if (top.fields.Any())
                {
                    code = (long)top.number(1);
                    description = top.text(3);
                }
            }
            // These docked sub-states are derived from every alarm entry and are updated even when
            // the code is unchanged.
            autoEmptying = alarms.Any(p => p.flag(3));
            autoWashing = alarms.Any(p => p.flag(5));

            // A repeated code returns null, so one alarm raises onAlert once. A drop to 0 records
            // the clear and clears the description but raises nothing.
            if (code == lastAlertCode)
                return null;
            lastAlertCode = code;
            alertDescription = code == 0 ? string.Empty : describeAlert(code, description);
            if (code == 0)
                return null;

            string text;
            // Codes missing from the table raise the generic key, while alertDescription still
            // keeps the robot's own text.
            string key = alertText.TryGetValue(code, out text) ? text : cOtherError;
            lastAlert = key;
            lastAlertTime = DateTime.Now;
            return key;
        }
        /// <summary>
        /// Precedence is table text, then the robot's description, then a generated string. For
        /// example, code 12345 with an empty description gives "Other Error (12345)".
        /// </summary>
        private static string describeAlert(long code, string description)
        {
            string text;
            if (alertText.TryGetValue(code, out text))
                return text;
            return description.Length > 0 ? description : string.Format("Other Error ({0})", code);
        }

        /// <summary>
        /// Merges progress telemetry for the current run. Unlike applyBase, it does not change
        /// availability or lastSeen.
        /// </summary>
        public bool applyWorking(SOLNOTECProto m)
        {
            onConsole?.Invoke(string.Format("{0} applyWorking {1}", Name, m));
            if (m == null)
                return false;

            bool changed;
            lock (gate)
            {
                string before = ToString();
                float? duration = m.single(1);
                float? area = m.single(2);
                // Duration must lie in 0 to 200 and area in 0 to 10000. A value outside that range
                // keeps the previous reading.
                if (duration.HasValue && duration.Value >= 0 && duration.Value <= 200)
                    cleanDuration = duration.Value;
                if (area.HasValue && area.Value >= 0 && area.Value <= 10000)
                    cleanArea = area.Value;
                if (m.has(3))
                    cleanDurationSeconds = m.integer(3);
                refreshApplianceStatus();
                changed = ToString() != before;
            }
            return changed;
        }

        /// <summary>
        /// Rebuilds the room/program catalogue from a map (group 2, rooms 12).
        /// </summary>
        public void applyRooms(SOLNOTECProto map)
        {
            // Replaces the room catalogue and the program list from a map message.
            onConsole?.Invoke(string.Format("{0} applyRooms", Name));
            // A null map or a map with no rooms leaves the existing catalogue and selection
            // untouched.
            var areas = (map == null ? null : map.message(2).messages(12)) ?? new List<SOLNOTECProto>();
            if (areas.Count == 0)
                return;

            lock (gate)
            {
                roomsByName.Clear();
                foreach (var a in areas)
                {
                    int id = a.integer(1);
                    // Entries with a non-positive id cannot be targeted by a start request, so
                    // they are skipped.
                    if (id <= 0)
                        continue;
                    string name = a.text(3).Trim();
                    // Unnamed rooms get a type name plus an instance suffix above 1. For example,
                    // type 2 with instance 2 becomes "bedroom (2)".
                    if (name.Length == 0)
                    {
                        int type = a.integer(2);
                        string alias;
                        name = productKey == "F06EX" && aliases.TryGetValue(type, out alias)
                            ? alias
                            : type > 0 && type < areaTypes.Length ? areaTypes[type] : "unknown";
                        int instance = a.integer(8);
                        if (instance > 1)
                            name = string.Format("{0} ({1})", name, instance);
                    }
                    // Names are case-insensitive keys. A second "kitchen" with id 9 becomes
                    // "kitchen (9)".
                    if (roomsByName.ContainsKey(name))
                        name = string.Format("{0} ({1})", name, id);
                    roomsByName[name] = id;
                }

                var rooms = new List<string> { cWholeHome };
                // Whole Home stays first, and the room names follow in sorted order.
                rooms.AddRange(roomsByName.Keys.OrderBy(n => n));
                programs = rooms;
                // The selection survives a rebuild only if its name still exists.
                if (!programs.Contains(program))
                    program = cWholeHome;
                refreshApplianceStatus();
            }
        }

        public int roomCount { get { lock (gate) { return roomsByName.Count; } } }

        // ---------------------------------------------------------------
        // Control: programs, commands, modes.
        // ---------------------------------------------------------------
        /// <summary>
        /// True when telemetry shows the robot at its station.
        /// </summary>
        private bool isDocked()
        {
            // States 2, 3, 10 and 14 count as docked unless deviceStatus is 1 and taskState is 2
            // together. States 4 and 5 never count as docked. Any other state falls back to the
            // phase, volume and status hints below.
            if (workState == 2 || workState == 10 || workState == 14 || workState == 3)
                return deviceStatus != 1 || taskState != 2;
            if (workState == 4 || workState == 5)
                return false;
            return workPhase == 1 || volume > 0 || deviceStatus >= 2 || taskState == 1 || taskState == 3;
        }

        private bool isAway(bool docked)
        {
            // States 4 and 5 are away even though the same states make isDocked false. Docked, 0,
            // 1 and 19 are not away, and any other state is.
            if (workState == 4 || workState == 5)
                return true;
            if (docked || workState == 0 || workState == 1 || workState == 19)
                return false;
            return true;
        }

        private void refreshApplianceStatus()
        {
            // Derives every UI-facing value from the cached fields. All callers in this class
            // except the constructor hold gate while calling it.
            bool docked = isDocked();
            bool away = isAway(docked);
            // Cleaning in workPhase 2 while away counts as interrupted, not running.
            bool running = away && !workPaused && (!cleaning || workPhase != 2);
            // && binds tighter than ||, so workState 19 alone means interrupted even when not
            // away.
            bool interrupted = away && cleaning && workPhase == 2 || workState == 19;
            bool paused = away && workPaused;

            string friendly;
            // The first matching case wins, so a paused robot never shows Interrupted and dock
            // sub-states show only when no run is active.
            if (paused)
                friendly = "Paused";
            else if (interrupted)
                friendly = "Interrupted";
            else if (running)
                friendly = roomRun ? "Cleaning Room" : "Cleaning Home";
            else if (workState == 3)
                friendly = "Cleaning";
            else if (docked && autoEmptying)
                friendly = "Auto Emptying";
            else if (docked && autoWashing)
                friendly = "Auto Washing Mop";
            else if (docked)
                friendly = workState == 14 || battery >= 100 ? "Docked" : "Charging";
            else if (workState == 1)
                friendly = "Idle";
            else
                friendly = workState > 0 ? string.Format("Unknown Stage ({0})", workState) : string.Empty;

            // Offline overrides everything. Without a run, seenActivity turns idle into finished,
            // and an empty friendly text gives unknown.
            if (!isAvailable)
                status = SOLNOTECApplianceStatus.offline;
            else if (paused)
                status = SOLNOTECApplianceStatus.paused;
            else if (running || interrupted)
            {
                status = SOLNOTECApplianceStatus.running;
                // Only a real running state sets the flag; an interruption alone does not.
                seenActivity |= running;
            }
            else if (seenActivity)
                status = SOLNOTECApplianceStatus.finished;
            else if (friendly.Length == 0)
                status = SOLNOTECApplianceStatus.unknown;
            else
                status = SOLNOTECApplianceStatus.idle;
            if (!running && !paused)
                roomRun = false;

            // For example, "Docked" with an alert gives "Docked: Dust Bag Full, Please Empty".
            // With an empty friendly text, TrimStart leaves just the alert text.
            statusText = alertDescription.Length > 0
                ? (friendly + ": " + alertDescription).TrimStart(':', ' ')
                : friendly;
            canStart = isAvailable && !running;
            canStop = isAvailable && (running || paused || interrupted);
            canControl = isAvailable;

            foreach (var c in commands)
                switch (c.id)
                {
                    // Pause and Resume follow running and paused, which already require
                    // availability. Washing and emptying also need the robot docked.
                    case cPause: c.enabled = running; break;
                    case cResume: c.enabled = paused; break;
                    case cWashMop:
                    case cEmptyBin: c.enabled = isAvailable && docked; break;
                    default: c.enabled = isAvailable; break;
                }

            foreach (var m in modes)
            {
                // Clamping keeps out-of-range stored indexes from throwing.
                if (m.id == cWater)
                    m.value = waterLevels[Math.Max(0, Math.Min(waterLevels.Length - 1, water))];
                if (m.id == cCleanMode)
                    m.value = cleanModes[Math.Max(0, Math.Min(cleanModes.Length - 1, cleanMode))];
                if (m.id == cSuction)
                    m.value = fanSpeeds[Math.Max(0, Math.Min(fanSpeeds.Length - 1, suction))];
                m.enabled = isAvailable;
            }

            var info = new List<string>();
            // A zero battery reading is hidden rather than shown as 0%.
            if (battery > 0)
                info.Add(string.Format("Battery: {0}%", battery));
            if (running || paused)
            {
                // Run figures appear only during a run. For example, 150 seconds shows as "2 min",
                // and anything under 60 seconds is left out.
                if (cleanArea > 0)
                    info.Add(string.Format("{0} m²", cleanArea));
                if (cleanDurationSeconds >= 60)
                    info.Add(string.Format("{0} min", cleanDurationSeconds / 60));
            }
            if (robotId >= 0)
                info.Add(string.Format("Robot ID: {0}", robotId));
            info.Add("Model: " + Model);
            if (firmware.Length > 0)
                info.Add("Firmware: " + firmware);
            details = info;
        }

        /// <summary>
        /// Resumes a paused run; otherwise cleans the selected room, or every room
        /// for Whole Home (or an unknown program name).
        /// </summary>
        public override void setStart()
        {
            // The request work runs on the thread pool, so the caller returns at once.
            onConsole?.Invoke(string.Format("{0} start {1}", Name, program));
            background(runStart);
        }

        /// <summary>
        /// Robot calls run off the caller's thread.
        /// </summary>
        private void background(Action action)
        {
            // Entry points queue work independently, so requests from separate calls may overlap.
            ThreadPool.QueueUserWorkItem(_ => action());
        }

        private void runStart()
        {
            bool wasPaused;
            int start;
            bool known;
            List<int> rooms;
            int mode, level, clean;
            lock (gate)
            {
                // Settings are copied under the lock, and the network calls below run without
                // holding it.
                wasPaused = status == SOLNOTECApplianceStatus.paused;
                // A null or unknown program finds no room, which means a whole-home run.
                known = roomsByName.TryGetValue(program ?? string.Empty, out start);
                rooms = roomsByName.Values.OrderBy(i => i).ToList();
                mode = suction;
                level = water;
                clean = cleanMode;
                // A resume keeps the current run's flags. A new start resets seenActivity and
                // records whether one room was targeted.
                if (!wasPaused)
                {
                    seenActivity = false;
                    roomRun = known;
                }
            }

            if (wasPaused)
            {
                command(NarwalTopics.Resume);
                return;
            }

            SOLNOTECProto r;
            // The whole-home request is used only with no room selected and suction index 2. If
            // the robot answers cNotApplicable and rooms are known, it is retried with the full
            // room list.
            if (!known && mode == 2)
            {
                r = send(NarwalTopics.Start, NarwalTopics.wholeHome, 10);
                if (NarwalRobot.result(r) == NarwalTopics.cNotApplicable && rooms.Count > 0)
                    r = send(NarwalTopics.Start, startPayload(rooms, mode, level, clean), 10);
            }
            else
            {
                // A known room is sent alone; otherwise every room is sent in id order. With no
                // rooms, nothing is sent and onCommanded is not raised.
                var index = known ? new List<int> { start } : rooms;
                if (index.Count == 0)
                {
                    onConsole?.Invoke(string.Format("{0} {1} no room map for this robot or room", Name, fanSpeeds[mode]));
                    return;
                }
                r = send(NarwalTopics.Start, startPayload(index, mode, level, clean), 10);
                // A cNotApplicable answer to the current layout triggers one retry in the legacy
                // layout.
                if (NarwalRobot.result(r) == NarwalTopics.cNotApplicable)
                    r = send(NarwalTopics.Start, startPayloadLegacy(index, mode, level, clean), 10);
            }
            followUp(NarwalTopics.Start, r);
        }

        /// <summary>
        /// Builds the start request; a result of 2 makes the caller retry with the
        /// legacy layout.
        /// </summary>
        private static byte[] startPayload(List<int> index, int mode, int level, int clean)
        {
            // Each room gets a field-2 entry with a 1-based order number. For rooms [3, 7] with
            // suction 1, water 2 and clean 0, each entry carries settings 3, 3 and 1, plus field 6
            // set to 1; the trailing field 5 is 2.
            var writer = new SOLNOTECProtoWriter().number(1, 1);
            for (int i = 0; i < index.Count; i++)
            {
                // The water index is sent plus one, and clean mode collapses to 1 for index 0 or 1
                // and to 2 for index 2.
                var setting = new SOLNOTECProtoWriter().number(1, (ulong)fanswitch[mode]).number(2, (ulong)(level + 1)).number(3, (ulong)(clean >= 2 ? 2 : 1)).number(cmdDev[mode], 1);
                var target = new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().number(1, 1).number(2, (ulong)index[i])).message(2, setting).number(3, (ulong)(i + 1));
                writer.message(2, target);
            }
            writer.message(3, new SOLNOTECProtoWriter()).number(5, (ulong)watermodel[mode]);
            return new SOLNOTECProtoWriter().message(1, writer).toArray();
        }
        private static byte[] startPayloadLegacy(List<int> index, int mode, int level, int clean)
        {
            // The legacy layout sends the raw water and clean-mode indexes per room, with cmdCust
            // chosen by suction index, followed by a fixed field-5 block.
            var writer = new SOLNOTECProtoWriter();
            foreach (int id in index)
            {
                writer.message(2, new SOLNOTECProtoWriter().number(1, (ulong)id)
                    .number(2, (ulong)cmdCust[mode]).number(3, 1)
                    .number(6, (ulong)level).number(7, (ulong)clean));
            }
            writer.message(5, new SOLNOTECProtoWriter()
                .message(1, new SOLNOTECProtoWriter().number(1, 3).number(2, 2).number(3, 1))
                .message(5, new SOLNOTECProtoWriter()));
            return new SOLNOTECProtoWriter().message(1, writer).toArray();
        }

        public override void setStop()
        {
            // Force-ending uses a 15-second timeout; the other requests here use 10.
            onConsole?.Invoke(string.Format("{0} stop", Name));
            background(stop);
        }
        public override void setProgram(string name)
        {
            onConsole?.Invoke(string.Format("{0} setProgram {1}", Name, name));
            // An unknown name leaves the selection unchanged, but the state is still refreshed.
            lock (gate)
            {
                if (programs.Contains(name))
                    program = name;
                refreshApplianceStatus();
            }
        }
        public override void setCommand(string id)
        {
            onConsole?.Invoke(string.Format("{0} setCommand {1}", Name, id));
            // Unknown ids do nothing. The enabled flags on commands are not checked here.
            switch (id)
            {
                case cPause: command(NarwalTopics.Pause); break;
                case cResume: command(NarwalTopics.Resume); break;
                case cDock: command(NarwalTopics.Recall); break;
                case cLocate: command(NarwalTopics.Yell); break;
                case cWashMop: command(NarwalTopics.WashMop); break;
                case cEmptyBin: command(NarwalTopics.EmptyBin); break;
            }
        }
        public override void setMode(string id, string choice)
        {
            onConsole?.Invoke(string.Format("{0} setMode {1} {2}", Name, id, choice));
            bool perform;
            int index;
            lock (gate)
            {
                // Captured before the change, so only a robot already running receives the water
                // update.
                perform = status == SOLNOTECApplianceStatus.running;
                if (id == cWater)
                {
                    index = Array.IndexOf(waterLevels, choice);
                    // An unknown choice returns before any change; the lock statement still
                    // releases gate.
                    if (index < 0) return;
                    water = index;
                }
                else if (id == cCleanMode)
                {
                    index = Array.IndexOf(cleanModes, choice);
                    if (index < 0) return;
                    cleanMode = index;
                }
                else if (id == cSuction)
                {
                    index = Array.IndexOf(fanSpeeds, choice);
                    if (index < 0) return;
                    suction = index;
                }
                else
                    return;
                refreshApplianceStatus();
            }

            // Water is pushed only during a run, while clean mode is pushed every time. Suction is
            // only stored and takes effect at the next start.
            if (id == cWater && perform)
                background(() => pushWater(index));
            if (id == cCleanMode)
                background(() => pushCleanMode(index));
        }

        // ---------------------------------------------------------------
        // Robot calls (fire-and-forget, log the outcome).
        // ---------------------------------------------------------------
        private void command(string topic)
        {
            // Each command is a separate queued request with no payload.
            background(() => runCommand(topic));
        }

        private void runCommand(string topic)
        {
            followUp(topic, send(topic, null, 10));
        }

        // The robot numbers water levels from 1, as the start request does, and clean modes from
        // 0, as base status field 29 reports them.
        private void pushWater(int index)
        {
            // For example, choosing "medium" (index 2) sends 3.
            followUp(NarwalTopics.SetHumidity, send(NarwalTopics.SetHumidity, new SOLNOTECProtoWriter().number(1, (ulong)(index + 1)).toArray(), 10));
        }

        private void pushCleanMode(int index)
        {
            followUp(NarwalTopics.SetCleanMode, send(NarwalTopics.SetCleanMode, new SOLNOTECProtoWriter().number(1, (ulong)index).toArray(), 10));
        }

        /// <summary>
        /// Returns null when no request hook is installed or when the hook throws. The exception
        /// goes to onException instead of the caller.
        /// </summary>
        private SOLNOTECProto send(string topic, byte[] payload, int timeout)
        {
            onConsole?.Invoke(string.Format("{0} request {1}", Name, topic));
            try
            {
                return request?.Invoke(topic, payload, timeout);
            }
            catch (Exception x)
            {
                onException?.Invoke("narwal request failed", x);
                return null;
            }
        }

        private void followUp(string action, SOLNOTECProto r)
        {
            // The result codes are mapped to log words, and any code not listed shows as "OK (n)".
            int result = NarwalRobot.result(r);
            onConsole?.Invoke(string.Format("{0} {1}: {2}", Name, action,
                r == null ? "no rsp" : result == NarwalTopics.cNotReady ? "failed"
                : result == NarwalTopics.cConflict ? "busy"
                : result == NarwalTopics.cNotApplicable ? "invalid parameter"
                : result == NarwalTopics.cSuccess ? "done"
                : string.Format("OK ({0})", result)));
            // A response of any kind counts as commanded. Only a missing response skips the
            // callback.
            if (r != null)
                onCommanded?.Invoke(this);
        }

        /// <summary>
        /// Serves as the change-detection snapshot in applyBase and applyWorking. Only the values
        /// included here count as a change, so lastSeen alone never does.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}, {2}, {3}% | {4} | {5} | {6} | {7} | {8}",
                Name, status, statusText, battery,
                lastAlertCode, string.Join(" ", modes.Select(m => m.ToString())), program,
                string.Join(", ", details), isAvailable);
        }

        private void stop()
        {
            // Force-ending has no payload, and its outcome is logged like other commands.
            followUp(NarwalTopics.ForceEnd, send(NarwalTopics.ForceEnd, null, 15));
        }
    }
}
