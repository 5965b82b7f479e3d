using System.Windows.Forms;

/// <summary>
/// One exception's details on the exception monitor.
/// </summary>
public class ExceptionInfoPanel : Panel
{
}
