/// <summary>
/// The icon on a pop-up dialog's button.
/// </summary>
public enum PopUpIcon
{
    Check,
    Cross,
}
