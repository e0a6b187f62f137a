using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
  // The topics, the result codes and the product keys.
  // A short topic is everything after the product key and the device id.
  public static class NarwalTopics {
    /// <summary>
    /// The port used when an address names none; the address property leaves it out.
    /// </summary>
    public const int cPort = 9002;
    public const string BaseStatus = "status/robot_base_status";
    public const string WorkingStatus = "status/working_status";
    public const string Yell = "common/yell";
    public const string DeviceInfo = "common/get_device_info";   // query - product key, device id and firmware
    public const string GetBaseStatus = "status/get_device_base_status";
    public const string Pause = "task/pause";
    public const string Resume = "task/resume";
    public const string ForceEnd = "task/force_end";
    public const string Recall = "supply/recall";
    public const string WashMop = "supply/wash_mop";
    public const string DryMop = "supply/dry_mop";
    public const string EmptyBin = "supply/dust_gathering";
    public const string Start = "clean/plan/start";
    public const string SetFan = "clean/set_fan_level";
    public const string SetHumidity = "clean/set_mop_humidity";
    public const string SetCleanMode = "clean/set_clean_mode";
    public const string GetMap = "map/get_map";
    public const string Subscribe = "common/active_robot_publish";
    public const string Heartbeat = "status/app_status_heartbeat";
    public const string AppEvent = "common/notify_app_event";
    /// <summary>
    /// How long one subscription lasts; keepAlive renews it after 480 seconds.
    /// </summary>
    public const int cSubscribeSeconds = 600;
    // Result codes of a control command, field 1 of the answer.
    public const int cSuccess = 1;
    /// <summary>
    /// Codes returned by NarwalRobot.result; 0 there means no answer at all.
    /// </summary>
    public const int cNotApplicable = 2;
    public const int cConflict = 3;
    public const int cNotReady = 4;
    // The topics the robot broadcasts once subscribed.
    public static readonly string[] broadcasts = { "common/event_ota_state", BaseStatus, WorkingStatus, "common/event_app_security_authentication" };
    /// <summary>
    /// A fixed payload, kept byte for byte as the device expects it.
    /// </summary>
    public static readonly byte[] wholeHome = { 0x0a, 0x0e, 0x12, 0x00, 0x2a, 0x0a, 0x0a, 0x06, 0x08, 0x03, 0x10, 0x02, 0x18, 0x01, 0x2a, 0x00 };
    // Product key -> model.
    public static readonly string[][] productKeys = {
      new[] { "IO1260683", "Z10 ULTRA" }, new[] { "PP0262779", "Z10 ULTRA" },
      new[] { "PP0276966", "Z10 Pro" }, new[] { "IO2773049", "Z10 Pro" },
      new[] { "IO1265331", "Z120s" }, new[] { "PP0265300", "Z120s" },
      new[] { "PP0265051", "Z10" }, new[] { "PP0262780", "Z10" },
      new[] { "IO1262746", "Z50s ULTRA" }, new[] { "IO1262291", "Z50s PRO" },
      new[] { "PP0262764", "Z50s ULTRA UC" }, new[] { "PP0432665", "Z50s PRO SE" }, new[] { "PP0442683", "Z50s PRO UC" },
      new[] { "PP0262280", "Z50 UC" }, new[] { "IO0236195", "Z50s" },
      new[] { "PP0262265", "Z50s" }, new[] { "IO1260890", "Z50" },
      new[] { "PP0262266", "Z45" }, new[] { "IO1260378", "Z40" },
      new[] { "IO0234962", "Z30" }, new[] { "IO0234757", "Z22" },
      new[] { "IO1262783", string.Empty },
    };
    /// <summary>
    /// Several keys map to the same model, and an unknown key gives an empty name, as the last row
    /// does.
    /// </summary>
    public static string modelName(string key) {
      foreach (string[] row in productKeys) if (row[0] == key) return row[1];
      return "";
    }
    /// <summary>
    /// Field 1 repeats once per broadcast topic, each a message of the topic name and
    /// cSubscribeSeconds.
    /// </summary>
    public static byte[] subscription() { // every broadcast topic, for ten minutes each
      SOLNOTECProtoWriter b = new SOLNOTECProtoWriter();
      foreach (string name in broadcasts) b.message(1, new SOLNOTECProtoWriter().text(1, name).number(2, (ulong)cSubscribeSeconds));
      return b.toArray();
    }
  }
}
