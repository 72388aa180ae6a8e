/*
 * Outcome of a licence command, whose fields RunLicenseCommand relays to the property inspector.
 */
namespace VelbeLia;

internal sealed record LicenseActivationResult(bool Success, string Email, string Message, int MachinesUsed, int MaxMachines);
