/*
 * Tests the JSON configuration store: overlaying a file onto the defaults, searching upward for
 * the file, falling back when an array has the wrong length, throwing on unreadable JSON, and
 * writing back only to the file that was read. Most tests write their own file into a new
 * temporary folder. The array test instead writes the file beside the program, Session.ConfigPath,
 * because that is where OverlayFromConfigJSON looks.
 */
using System.Text.Json;
using LINTag_Capture.Configuration;
using LINTag_Capture.Utils;

namespace LINTag_Capture.Tests;

public class ConfigurationTests
{
    private static string WriteTemp(string json)
    {
        // A new folder for each file keeps files from different tests apart.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "LINTagCapture.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void OverlayKeepsUnnamedFieldsAndIgnoresUnknownKeys()
    {
        var config = new LinTagCaptureConfiguration();
        // Only the keys in the file replace defaults. The unknown key is skipped, and remoteBind
        // keeps its default "localhost".
        JsonSettingsStore.OverlayFromFile(WriteTemp("""{ "remotePort": 123, "noSuchKey": 1, "initialDivider": [2,2,2,2,2,2,2,2] }"""), config);
        Assert.Equal(123, config.remotePort);
        Assert.Equal("localhost", config.remoteBind);
        Assert.Equal(2u, config.initialDivider[7]);
    }

    [Fact]
    public void SearchGoesUpToTheGivenLevels()
    {
        var folder = Path.GetDirectoryName(WriteTemp("{}"))!;
        var nested = Directory.CreateDirectory(Path.Combine(folder, "a", "b")).FullName;
        // From a/b, two levels up reach the folder that holds the file, while one level reaches
        // only a.
        Assert.Equal(Path.Combine(folder, "LINTagCapture.json"), ConfigFileSearch.Find(["LINTagCapture.json"], nested, 2));
        Assert.Null(ConfigFileSearch.Find(["LINTagCapture.json"], nested, 1));
    }

    [Fact]
    public void ArraysNotEightLongFallBackWhole()
    {
        // The file beside the program, as the program finds it.
        File.WriteAllText(Session.ConfigPath,
            """{ "initialThresholds": [1, 1, 1, 1, 1, 1, 1], "initialDeadtimePs": [5,5,5,5,5,5,5,5,5], "initialDivider": [3,3,3,3,3,3,3,3] }""");
        var config = new LinTagCaptureConfiguration();
        config.OverlayFromConfigJSON();
        // Seven thresholds and nine dead times are rejected whole and fall back to the defaults.
        // The divider array has eight entries, so it is taken.
        Assert.Equal(new LinTagCaptureConfiguration().initialThresholds, config.initialThresholds);
        Assert.Equal(new uint[8], config.initialDeadtimePs);
        Assert.Equal(3u, config.initialDivider[0]);
    }

    [Fact]
    public void UnreadableFileThrows()
    {
        var config = new LinTagCaptureConfiguration();
        Assert.ThrowsAny<JsonException>(() => JsonSettingsStore.OverlayFromFile(WriteTemp("{ not json"), config));
        // A value of the wrong type also throws, not only malformed JSON.
        Assert.ThrowsAny<JsonException>(() => JsonSettingsStore.OverlayFromFile(WriteTemp("""{ "remotePort": "x" }"""), config));
    }

    [Fact]
    public void WriteBackGoesOnlyToTheFileReadFrom()
    {
        var path = WriteTemp("""{ "remotePort": 7 }""");
        var config = new LinTagCaptureConfiguration();
        JsonSettingsStore.OverlayFromFile(path, config);
        config.initialStopChannel = 5;
        // This configuration was read from path, so its change is written there.
        JsonSettingsStore.WriteBack(config);
        JsonSettingsStore.WriteBack(new LinTagCaptureConfiguration()); // none read: nothing written

        var again = new LinTagCaptureConfiguration();
        JsonSettingsStore.OverlayFromFile(path, again);
        // remotePort kept its 7 and stop channel 5 was written, so the second, fresh WriteBack
        // touched nothing.
        Assert.Equal((7, 5), (again.remotePort, again.initialStopChannel));
    }
}
