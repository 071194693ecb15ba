using System.Windows.Forms;

namespace FwUpdateTool.Controls
{
    public enum ButtonContentLayout
    {
        ImageLeftTextRight,
        TextLeftImageRight,
        ImageTextCentered
    }

    public enum CommonDialogPattern
    {
        DualAction,
        SingleAction
    }

    /// <summary>
    /// UpdateAvailable switches the header version text to the version colour in MainCardPainter.
    /// </summary>
    public enum DeviceNoticeStyle
    {
        None,
        Warning,
        Error,
        Success,
        Info,
        UpdateAvailable,
        Duplicate,
        LowBattery
    }

    public enum DeviceStatusCardLayoutMode
    {
        Mouse,
        Dongle
    }
}
