using LINTag_Capture.Utils;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LINTag_Capture.Configuration;

/// <summary>
/// Public fields so the JSON overlay can write them; any key missing from the file keeps its
/// initializer value.
/// </summary>
public class LinTagCaptureConfiguration
{
    /// <summary>
    /// No initializer, so this stays 0 unless the file sets it.
    /// </summary>
    public int initialStartChannel;

    #region overlay loader
    /// <summary>
    /// Searches for the place where the config is supposed to be and, if found, deserializes JSON content into
    /// this object's members with "JSON values overwrite the initialized ones" behavior. If the file is not found
    /// nothing is done
    /// </summary>
    public void OverlayFromConfigJSON ()
    {
        var configFileName = ConfigFileSearch.Find( SearchNames, null, 4 );
        // No file found: every field keeps its default and nothing is validated.
        if ( configFileName == null )
            return;

        // will throw if parse failed so that axaml dialog is called further
        JsonSettingsStore.OverlayFromFile( configFileName, this );

        // arrays are fixed to 8 by the schema — repair dimension if a file slipped through partial
        var defaults = new LinTagCaptureConfiguration();
        // Any per-channel array whose length is not exactly 8, shorter or longer, is replaced
        // whole by the default from a fresh instance. Elements are never merged, so a 7-entry file
        // array loses all 7 values.
        if ( initialThresholds.Length != 8 ) initialThresholds = defaults.initialThresholds;
        if ( initialRisingSlopes.Length != 8 ) initialRisingSlopes = defaults.initialRisingSlopes;
        if ( initialFallingSlopes.Length != 8 ) initialFallingSlopes = defaults.initialFallingSlopes;
        if ( initialFiftyOhmTermination.Length != 8 ) initialFiftyOhmTermination = defaults.initialFiftyOhmTermination;
        if ( initialDivider.Length != 8 ) initialDivider = defaults.initialDivider;
        if ( initialOffsetNs.Length != 8 ) initialOffsetNs = defaults.initialOffsetNs;
        if ( initialDeadtimePs.Length != 8 ) initialDeadtimePs = defaults.initialDeadtimePs;
        if ( initialProlongedDeadtime.Length != 8 ) initialProlongedDeadtime = defaults.initialProlongedDeadtime;
        if ( initialStaticCalibration.Length != 8 ) initialStaticCalibration = defaults.initialStaticCalibration;
    }

    private static readonly string[] SearchNames = {
        "LINTagCapture_config.json",
        "LINTagCapture.config.json",
        "LINTagCapture.json",
        "config.json"
    };
    #endregion

    public bool showUrlSection                 = true;
    public bool showCorrelatorSavingSection    = true;

    // --- connection ---
    public string defaultDeviceUri             = "http://192.168.170.32:10032";

    // --- remote server ---
    public string remoteBind                   = "localhost";
    /// <summary>
    /// Default port used for the remote server when the file gives none.
    /// </summary>
    public int remotePort                      = 50052;

    // ============================================================
    // ChannelSettings — LINTag v1 initial state (flat GUI-shaped arrays)
    // ============================================================
    // 8 entries, one per channel (index 0..7), in registry/logical order.
    // Each value is the same plain value the user would set in the GUI.
    // Apply by writing the GUI control and firing its own ValueChanged event,
    // which produces the correct LINTag v1 config.

    public float[] initialThresholds           = { -0.5f, -0.5f, -0.5f, -0.5f, -0.5f, -0.5f, -0.5f, -0.5f };  // V
    public bool[]  initialRisingSlopes         = { true,  true,  true,  true,  true,  true,  true,  true  }; // true=Rising, false=Falling
    public bool[]  initialFallingSlopes        = { true,  true,  true,  true,  true,  true,  true,  true  }; // true=Falling (applies only when rising=false)
    public bool[]  initialFiftyOhmTermination  = { true,  true,  true,  true,  true,  true,  true,  true  }; // true=50Ω, false=10k
    public uint[]  initialDivider              = { 1,     1,     1,     1,     1,     1,     1,     1     };
    public float[] initialOffsetNs             = { 0f,    0f,    0f,    0f,    0f,    0f,    0f,    0f    }; // ns, signed
    public uint[]  initialDeadtimePs           = { 0,     0,     0,     0,     0,     0,     0,     0     }; // ps
    public bool[]  initialProlongedDeadtime    = { false, false, false, false, false, false, false, false };
    public bool[]  initialStaticCalibration    = { false, false, false, false, false, false, false, false };

    // --- measurement ---
    public int     initialStopChannel          = 1; // index 0..7
    public bool    initialIsCorrelating        = true;
}
