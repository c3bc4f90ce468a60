namespace Allevik.Platform.Server;

// Mail and letter services the server registers for the mail screens.
internal sealed class MailMerge;
internal sealed class MailRecipients;
internal sealed class OutgoingMail;
internal sealed class LetterFormService;
internal sealed class LetterFormState;
