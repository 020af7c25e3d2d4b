
/// <summary>
/// The parts of a request that name the dialog's own types: its modifiers and the answer given.
/// </summary>
public partial class PopUpDialogRequest
{
	public PopUpDialog.Modifiers Modifiers { get; private set; }

	/// <summary>
	/// The answer chosen; No until the request is answered.
	/// </summary>
	public PopUpDialog.Choice Result
	{
		get { return (PopUpDialog.Choice)(int)answer; }
	}

	public PopUpDialogRequest WithModifiers(PopUpDialog.Modifiers modifiers)
	{
		Modifiers |= modifiers;
		return this;
	}
}
