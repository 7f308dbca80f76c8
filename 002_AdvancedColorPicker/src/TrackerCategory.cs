/// <summary>
/// Sixteen tracker categories, numbered zero to fifteen by position, so reordering members changes
/// their numeric values.
/// </summary>
public enum TrackerCategory
{
    LICENSE,
    RECORDER,
    CONNECTION,
    INSPECTOR,
    VERSION,
    SDK_VERSION,
    DESKTOP,
    NUMBER_OF_CONNECTIONS,
    FREE_TRIAL,
    T_AND_C,
    COMMANDS,
    EXCEPTION,
    YELLOWBANNER,
    MCP,
    ENGINE_VERSIONS,
    SDK_TYPES
}
