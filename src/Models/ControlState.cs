namespace EdgePad.Models;

public enum ControlState
{
    Idle,
    ArmedTemporary,
    ArmedSticky
}
