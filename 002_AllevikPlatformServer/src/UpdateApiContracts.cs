/*
 * Classify update-related SQL work by target database and by operation kind.
 */
namespace Allevik.Platform.Server;

enum UpdateSqlScope
{
    SystemDb,
    CompanyDb,
}

enum UpdateSqlOperation
{
    ConnectionOpen,
    Query,
    UpdateLease,
    CompanyList,
    CompanyResolve,
    CalendarRead
}
