/*
 * An immutable record that bundles the values of one number-template save, compared by value.
 */
namespace Allevik.Platform.Application;
public sealed record NumberTemplateSave(int Id, string Mode, string Scope, string Version, int Module, int Operation, string Description, string Prefix, int Number, int Length, string Department, int UserId);
