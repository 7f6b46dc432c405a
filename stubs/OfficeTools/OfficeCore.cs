// Stand-in for the Office core types the ribbons name (Microsoft.Office.Core). Plain: no behaviour.
namespace Microsoft.Office.Core
{
    public enum RibbonControlSize { RibbonControlSizeRegular, RibbonControlSizeLarge }

    public interface IRibbonUI
    {
        void ActivateTab(string ControlID);
    }
}
