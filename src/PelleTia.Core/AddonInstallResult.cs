/*
 * Immutable result carrying success and change flags, a message and the installed version.
 */
namespace PelleTia.Core;

public sealed record AddonInstallResult(bool Success,bool Changed,string Message,string InstalledVersion);
