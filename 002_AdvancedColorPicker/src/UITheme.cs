/// <summary>
/// Two UI themes; Dark is zero, so it is the default value.
/// </summary>
public enum UITheme
{
    Dark, Light
}
