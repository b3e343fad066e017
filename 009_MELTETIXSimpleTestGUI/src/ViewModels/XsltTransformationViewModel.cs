namespace MELTETIX.SimpleTestGUI.ViewModels
{
    /// <summary>
    /// Page model with no state of its own; the XSLT page keeps its texts in its editors.
    /// </summary>
    public class XsltTransformationViewModel : ViewModelBase
    {
    }
}
