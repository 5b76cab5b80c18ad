
namespace LINTag_Capture.Configuration;

/// <summary>
/// Runtime error flags; RecorderOverflow starts false and is set only through its public setter.
/// </summary>
public class LINTagState
{
    // LINTag error state
    public bool RecorderOverflow { get; set; } = false;
}
