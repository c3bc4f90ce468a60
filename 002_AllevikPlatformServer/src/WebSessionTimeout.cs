/*
 * Records carrying web session lock, idle-time, password and operation data.
 */
namespace Allevik.Platform.Server;

internal sealed record WebSessionState(bool Locked,double IdleSeconds,string SessionKey,int LockMinutes=5);
internal sealed record WebSessionPassword(string Password);
internal sealed record WebSessionOperation(bool Active,string ClientId="legacy");
