/*
 * Declares six enum constants, implicitly numbered 0 through 5 in order.
 */
namespace Zensalin.CommandCenter.App.Models;

public enum ModuleId { FmgsMod, Flightmodel, Simconnect, Wxr, Navdata, DoorOverlay }
