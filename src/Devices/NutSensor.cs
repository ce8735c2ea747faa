/*
 * Exposes one on/off state of a UPS as a read-only device that is not switched by the controller.
 * The owning NutUps changes it through SetPowerState.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  //  A read-only 1 bit device reflecting a state of a NUT UPS, set by its owning NutUps.

  public class NutSensor : SOLNOTECRelayDevice
  {
    public NutSensor(NutUps ups, string id, string name) : base()
    {
      attach(ups);

      ID = id;
      Name = name;
      Manufacturer = "NUT";

      hasTransition = false;

      isReadOnly = true;

      isAvailable = true;
    }

    private NutUps _ups;
    public NutUps Ups { get { return _ups; } }

    private void attach(NutUps ups) { _ups = ups; }

    /// <summary>
    /// Returns true only if the on state has changed. RXTX means on and TX means off, and it is
    /// reset on every call.
    /// </summary>
    internal bool SetPowerState(bool on)
    {
      onConsole?.Invoke(ID + ".setState(" + on + ")");

      bool changed = isOn != on;

      isOn = on;

      state = on ? SOLNOTECMoveState.RXTX : SOLNOTECMoveState.TX;

      return changed;
    }
  }

}
