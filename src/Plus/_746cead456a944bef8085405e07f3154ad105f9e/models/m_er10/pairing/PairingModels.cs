/*
 * Pairing enums with implicit values from 0: PairingDeviceType picks Mouse or Keyboard for
 * PairWithDeviceAsync, and PairingEventType tags PairingUpdate events.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.models.m_er10.pairing 
{
    public enum PairingDeviceType 
    {
        Mouse,
        Keyboard
    }

    public enum PairingEventType 
    {
        PinCodeReceived,
        KeypressProgress,
        KeyboardDigitProgress,
        Completed,
        Timeout
    }
}
