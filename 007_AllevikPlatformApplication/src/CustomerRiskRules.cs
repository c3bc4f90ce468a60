/*
 * Adds open account, check, note and dispatch amounts into one unrounded total.
 */
namespace Allevik.Platform.Application;

public static class CustomerRiskRules
{
    public static decimal Total(
        decimal openAccount, decimal checks, decimal notes, decimal dispatches) =>
        openAccount + checks + notes + dispatches;
}
