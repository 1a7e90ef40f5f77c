/*
 * Holds one tick of client input: the tick number, the move, look and vehicle-top vectors, and
 * seven button flags. The example host builds one each tick and turns _move, _look and _jump into
 * a MoveEvent, and _carry and _attack into their own events.
 */
using System.Numerics;

namespace Elbevo.Core.Networking.Types.Types;

/// <summary>
/// One tick of a client's input, as it crosses the wire.
/// </summary>
public struct Intent
{
    public int _tick;
    public Vector2 _move;
    public Vector2 _look;
    public Vector2 _vehicleTop;
    public bool _jump;
    public bool _carry;
    public bool _attack;
    public bool _switchBuddy;
    public bool _destroy;
    public bool _action;
    public bool _switchTask;

    /// <summary>
    /// Each argument is assigned to its field in the order the fields are declared.
    /// </summary>
    public Intent(int tick, Vector2 move, Vector2 look, Vector2 vehicleTop, bool jump, bool carry, bool attack, bool switchBuddy, bool destroy, bool action, bool switchTask)
    {
        _tick = tick;
        _move = move;
        _look = look;
        _vehicleTop = vehicleTop;
        _jump = jump;
        _carry = carry;
        _attack = attack;
        _switchBuddy = switchBuddy;
        _destroy = destroy;
        _action = action;
        _switchTask = switchTask;
    }
}
