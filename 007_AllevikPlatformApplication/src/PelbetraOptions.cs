/*
 * Import settings: the folder, codes and account prefix default to blank, and all three flags
 * default to true.
 */
namespace Allevik.Platform.Application;

public sealed record PelbetraOptions(
    string XmlFolder = "",
    string Project = "",
    string AccountPrefix = "",
    string Warehouse = "",
    string Pos = "",
    string Salesperson = "",
    string Cash = "",
    bool CreateCustomers = true,
    bool PosFromSalesperson = true,
    bool CashFromSalesperson = true);
