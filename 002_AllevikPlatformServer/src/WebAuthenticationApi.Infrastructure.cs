/*
 * Pairs a server license decision with an optional unavailability message.
 */
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;

internal sealed record WebLicenseValidation(ServerLicenseDecision Decision,string? UnavailableMessage=null);
