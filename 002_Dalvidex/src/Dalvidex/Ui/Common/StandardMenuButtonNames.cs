namespace Dalvidex.Ui.Common
{
	/// <summary>
	/// Standard Reserved Dalvidex Menu Names to be used on Toolbar buttons and other specific Dalvidex action menus
	/// </summary>
	public class StandardMenuButtonNames
	{
		/// <summary>
		/// Back button that navigate to the previous page
		/// </summary>
		public const string Back = "##BACK##";
	}
}
