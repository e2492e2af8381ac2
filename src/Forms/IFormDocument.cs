namespace BelroNex.Forms
{
	/// <summary>
	/// Document window of the application, handed in to its DocumentContext
	/// </summary>
	public interface IFormDocument
	{
		bool Focus();

		/// <summary>
		/// Change enabled state of the context menu reset button
		/// </summary>
		void SetContextMenuResetEnabled(bool resetEnabled);
	}
}
