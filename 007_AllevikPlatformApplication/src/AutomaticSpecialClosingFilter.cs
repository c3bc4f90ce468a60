/*
 * Immutable set of parameters for an automatic special closing: a customer, an optional project,
 * optional options, an action string and optional debit and credit grid views. Every constructor
 * parameter has a default, so new AutomaticSpecialClosingFilter() yields CustomerId 0, no project,
 * options or views, and Action "close".
 */
namespace Allevik.Platform.Application;

public sealed record AutomaticSpecialClosingFilter
{
    public int CustomerId { get; init; }
    public int? ProjectId { get; init; }
    public AutomaticSpecialClosingOptions? Options { get; init; }
    /// <summary>
    /// Declared non-nullable, but the constructor stores whatever string is passed without checking
    /// it.
    /// </summary>
    public string Action { get; init; }
    /// <summary>
    /// Both views default to null independently, and record equality compares each with its own
    /// Equals.
    /// </summary>
    public AutomaticClosingGridView? DebitView { get; init; }
    public AutomaticClosingGridView? CreditView { get; init; }
    public AutomaticSpecialClosingFilter
    (
        int CustomerId = 0,
        int? ProjectId = null,
        AutomaticSpecialClosingOptions? Options = null,
        string Action = "close",
        AutomaticClosingGridView? DebitView = null,
        AutomaticClosingGridView? CreditView = null
    )
    {
        this.CustomerId = CustomerId;
        this.ProjectId = ProjectId;
        this.Options = Options;
        this.Action = Action;
        this.DebitView = DebitView;
        this.CreditView = CreditView;
    }

    public void Deconstruct
    (
        out int CustomerId,
        out int? ProjectId,
        out AutomaticSpecialClosingOptions? Options,
        out string Action,
        out AutomaticClosingGridView? DebitView,
        out AutomaticClosingGridView? CreditView
    )
    {
        CustomerId = this.CustomerId;
        ProjectId = this.ProjectId;
        Options = this.Options;
        Action = this.Action;
        DebitView = this.DebitView;
        CreditView = this.CreditView;
    }
}
