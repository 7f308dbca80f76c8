/// <summary>
/// Four screen input actions, numbered zero to three in declared order.
/// </summary>
public enum ScreenAction
{
    Selecting,
    Swipe,
    Press,
    Swiping
}
