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
        LowBattery,
        // Dimmed cards: the painters draw the logo at reduced opacity, and the card shows no
        // notice icon.
        Muted,
        NotConnected
    }

    public enum DeviceStatusCardLayoutMode
    {
        Mouse,
        Dongle
    }
}
