/*
 * Names the three wheels: Convert, Tools and Actions.
 */
namespace Wheel.Wheels;

public enum WheelKind { Convert, Tools, Actions }
