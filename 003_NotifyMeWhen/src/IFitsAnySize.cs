namespace NotifyMeWhen;

/// <summary>
/// A form that lays itself out at any size: frmMain shrinks it to the MDI area without turning on
/// AutoScroll.
/// </summary>
public interface IFitsAnySize
{
}
