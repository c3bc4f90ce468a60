namespace Allevik.Platform.Application;

/// <summary>A mail message of the e-mail agent (named by the server's EmailAgentService).</summary>
public sealed record SimpleMailMessage;

/// <summary>A mailbox of the e-mail agent (named by the server's EmailAgentService).</summary>
public sealed record SimpleMailbox;
